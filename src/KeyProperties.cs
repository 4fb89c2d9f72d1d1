using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;

namespace CyreZo
{
    /// <summary>
    /// Properties of a public or/and private key
    /// </summary>
    [Serializable] //Represents as serializable
    public class KeyProperties
    {
        /// <summary>
        /// Field names and types make up the BinaryFormatter layout stored in KC.bdt, so changing
        /// them can stop saved key collections from loading.
        /// </summary>
        private HashAlgorithms hashAlgo;        //Hash algorithm
        private KeyAlgorithms keyAlgo;          //key algorithm
        private byte[] encKey;                  //encryption key
        private byte[] decKey;                  //decryption key
        private byte[] initVector;              //IV
        private Object reservedValue;           //a reserved filed which is used for special purposes, such as, saving the XML key store for 
                                                //RSA provider
        private Object reservedValue2=null;          

        //Instancing a new object by supplying required parameters
        internal KeyProperties(HashAlgorithms newHashAlgo, KeyAlgorithms newKeyAlgo, byte[] newEncKey, byte[] newDecKey, byte[] newIV, Object newReserved)
        {
            hashAlgo = newHashAlgo;
            keyAlgo = newKeyAlgo;
            // The key and IV arrays are kept by reference, so changes made by the caller show
            // through the internal getters.
            encKey = newEncKey;
            decKey = newDecKey;
            initVector = newIV;
            reservedValue = newReserved;
            
        }

        /// <summary>
        /// identify the hash algorithm
        /// </summary>
        public HashAlgorithms HashAlgorithm
        {
            get { return hashAlgo; }
        }

        /// <summary>
        /// identify the key algorithm
        /// </summary>
        public KeyAlgorithms KeyAlgorithm
        {
            get { return keyAlgo; }
        }

        /// <summary>
        /// The encryption key
        /// </summary>
        internal byte[] EncryptionKey
        {
            get { return encKey; }
        }

        /// <summary>
        /// The decryption key
        /// </summary>
        internal byte[] DecryptionKey
        {
            get { return decKey; }
        }


        /// <summary>
        /// The IV
        /// </summary>
        internal byte[] InitialVector
        {
            get { return initVector; }
        }

        /// <summary>
        /// The reserved field
        /// </summary>
        internal Object Reserved
        {
            get { return reservedValue; }
        }

        /// <summary>
        /// Saves keys of an RSA key pair into the given folder
        /// </summary>
        /// <param name="keyProps">The RSAKeyPair object</param>
        /// <param name="pathOfData">The target folder</param>
        /// <param name="includePrivate">Indicator as to if private key should also be serialized or not</param>
        public static void SaveRSAKeys(KeyProperties keyProps, string pathOfData, bool includePrivate)
        {

            // Keys of any other algorithm are silently skipped, and no file is written.
            if (keyProps.keyAlgo == KeyAlgorithms.RSA)
            {
                AsymmetricAlgorithm rsaProvider = new RSACryptoServiceProvider();
                // For RSA, Reserved must hold the provider's XML string; a non-string throws
                // InvalidCastException, and null makes FromXmlString throw.
                rsaProvider.FromXmlString((string)keyProps.reservedValue);
                XmlDocument xmlDoc = new XmlDocument();
                // With includePrivate false only the public modulus and exponent are written.
                // Asking for the private part when the stored XML lacks it throws
                // CryptographicException.
                xmlDoc.LoadXml(rsaProvider.ToXmlString(includePrivate));
                // Any existing RSAKeys.xml in the folder is overwritten.
                xmlDoc.Save(Path.Combine( pathOfData,"RSAKeys.xml"));
            }
        }

        /// <summary>
        /// Loads an RSA object xml file as a KeyProperties object providing the folder
        /// </summary>
        /// <param name="pathOfData">The source folder</param>
        /// <param name="includePrivateKey">Indicator as to if private key should also be deserialized or not</param>
        /// <returns>An KeyProperties object</returns>
        public static KeyProperties LoadRSAKeys(string pathOfData, bool includePrivateKey)
        {

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine( pathOfData,"RSAKeys.xml"));


            AsymmetricAlgorithm rsaProvider = new RSACryptoServiceProvider();
            // Going through the provider checks that the XML is a valid key and lets
            // includePrivateKey strip the private part. Requesting it from a public-only file
            // throws.
            rsaProvider.FromXmlString(xmlDoc.InnerXml);

            // Loaded RSA keys have no hash algorithm, encryption key, decryption key or IV; the
            // key exists only as XML in Reserved.
            return new KeyProperties(HashAlgorithms.None, KeyAlgorithms.RSA, null, null, null, rsaProvider.ToXmlString(includePrivateKey));
        }

    }
}
