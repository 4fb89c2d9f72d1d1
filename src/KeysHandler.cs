using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Formatters.Binary;

namespace CyreZo
{
    /// <summary>
    /// Provides key handling fuctionalities, such as creating, open and deleting keys.
    /// </summary>
    public class KeysHandler
    {
        // Fields
        private KeysCollection keys;                // Holds private keys
        private HashesCollection hashes;            // Holds Hash values
        private string pathOfData;                  // Default path of keys, hashes, and other items
        private byte[] entropy;                     // Entropy for DPAPI

        //-------------------------------------------------
        // Encryption
        private byte[] encryptUsingPwdDerivedKey(KeyProperties keyProps, byte[] source)
        {
            byte[] result = null;

            // Create an instance of Rijndael to perform symmetric encryption of the string.
            RijndaelManaged rijndael = new RijndaelManaged();
            // The IV must be 16 bytes for Rijndael's default block size. CreatePwdDerivedKey
            // enforces this for the keys it builds.
            rijndael.IV = keyProps.InitialVector;
            rijndael.Key = keyProps.EncryptionKey;
            rijndael.Mode = CipherMode.CBC;

            MemoryStream memoryStream = new MemoryStream();

            // Create a CryptoStream using the MemoryStream and the passed key and initialization vector.
            // The array is now a cyphered one.
            CryptoStream cryptStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);
            // Padding stays at the default PKCS7, so source may be of any length. The ciphertext
            // grows to the next whole block: 20 bytes under Rijndael become 32.
            cryptStream.Write(source, 0, source.Length);
            // FlushFinalBlock writes the padded last block; without it, ToArray would lack up to
            // one block. The result is taken before the streams are closed.
            cryptStream.FlushFinalBlock();
            result = memoryStream.ToArray();

            memoryStream.Close();
            cryptStream.Close();

            return result;
        }

        private byte[] encryptUsingSymmKey(KeyProperties keyProps, byte[] source)
        {
            byte[] result = null;

            SymmetricAlgorithm symmetricAlgorithm = null;
            if (keyProps.KeyAlgorithm == KeyAlgorithms.Rijndael)
                symmetricAlgorithm = new RijndaelManaged();
            else
                if (keyProps.KeyAlgorithm == KeyAlgorithms.RC2)
                    symmetricAlgorithm = new RC2CryptoServiceProvider();
                else
                    if (keyProps.KeyAlgorithm == KeyAlgorithms.DES)
                        symmetricAlgorithm = new DESCryptoServiceProvider();
                    else
                        if (keyProps.KeyAlgorithm == KeyAlgorithms.TripleDES)
                            symmetricAlgorithm = new TripleDESCryptoServiceProvider();

            // An algorithm other than the four listed, such as None or RSA, leaves result null,
            // and the caller receives null.
            if (symmetricAlgorithm != null)
            {
                symmetricAlgorithm.IV = keyProps.InitialVector;
                symmetricAlgorithm.Key = keyProps.EncryptionKey;
                symmetricAlgorithm.Mode = CipherMode.CBC;

                MemoryStream memoryStream = new MemoryStream();

                // Create a CryptoStream using the MemoryStream and the passed key and initialization vector.
                // The array is now a cyphered one.
                CryptoStream cryptStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
                cryptStream.Write(source, 0, source.Length);
                // FlushFinalBlock emits the final padded block before the buffer is copied out.
                cryptStream.FlushFinalBlock();
                result = memoryStream.ToArray();

                memoryStream.Close();
                cryptStream.Close();
            }

            return result;
        }

        private ICryptoTransform getSymmEncryptor(KeyProperties keyProps)
        {
            SymmetricAlgorithm symmetricAlgorithm = null;
            ICryptoTransform result = null;

            if (keyProps.KeyAlgorithm == KeyAlgorithms.Rijndael)
                symmetricAlgorithm = new RijndaelManaged();
            else
                if (keyProps.KeyAlgorithm == KeyAlgorithms.RC2)
                    symmetricAlgorithm = new RC2CryptoServiceProvider();
                else
                    if (keyProps.KeyAlgorithm == KeyAlgorithms.DES)
                        symmetricAlgorithm = new DESCryptoServiceProvider();
                    else
                        if (keyProps.KeyAlgorithm == KeyAlgorithms.TripleDES)
                            symmetricAlgorithm = new TripleDESCryptoServiceProvider();

            if (symmetricAlgorithm != null)
            {
                symmetricAlgorithm.IV = keyProps.InitialVector;
                symmetricAlgorithm.Key = keyProps.EncryptionKey;
                symmetricAlgorithm.Mode = CipherMode.CBC;
                result = symmetricAlgorithm.CreateEncryptor();
            }

            return result;
        }

        private byte[] encryptUsingAsymmKey(KeyProperties keyProps, byte[] source)
        {
            AsymmetricAlgorithm asymmetricAlgorithm = null;

            byte[] result = null;
            if (keyProps.KeyAlgorithm == KeyAlgorithms.RSA)
            {
                asymmetricAlgorithm = new RSACryptoServiceProvider();
                // Reserved must hold an RSA key as an XML string, in the form CreateAsymmKey
                // stores it. Any other type fails the cast.
                asymmetricAlgorithm.FromXmlString((string)keyProps.Reserved);
                // false selects PKCS#1 v1.5 padding, which caps the input at the key size in bytes
                // minus 11. That is 117 bytes for a 1024-bit key and 37 bytes for a 384-bit key.
                result = ((RSACryptoServiceProvider)asymmetricAlgorithm).Encrypt(source, false);
            }

            return result;
        }

        //-------------------------------------------------
        // Decryption
        private byte[] decryptUsingPwdDerivedKey(KeyProperties keyProps, byte[] source)
        {
            byte[] result = null;

            // Create an instance of Rijndael to perform symmetric encryption of the string.
            RijndaelManaged rijndael = new RijndaelManaged();
            // The IV and key must be those used to encrypt; a mismatch surfaces as a
            // CryptographicException during Read.
            rijndael.IV = keyProps.InitialVector;
            rijndael.Key = keyProps.EncryptionKey;
            rijndael.Mode = CipherMode.CBC;

            MemoryStream memoryStream = new MemoryStream(source);

            // Create the decrytor from the instanciated Rijndael.
            // The memoryStream already contains the encrypted data. No need to write it down.
            // So I just need to read.
            // The source passed to the method constructor is an encrypted array of bytes.
            // At the end the expected result is an unmodified array of bytes in result.
            CryptoStream cryptStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Read);
            // Plaintext left after CBC padding is removed is never longer than the ciphertext, so
            // source.Length is a large enough buffer. Read may return fewer bytes than asked,
            // hence the loop, and Array.Resize trims the slack. A 32-byte ciphertext of a 20-byte
            // message reads 20 bytes and the array ends at 20.
            result = new byte[source.Length];
            int total = 0;
            int read;
            while ((read = cryptStream.Read(result, total, result.Length - total)) > 0)
                total += read;
            Array.Resize(ref result, total);

            memoryStream.Close();
            cryptStream.Close();

            return result;
        }

        private byte[] decryptUsingSymmKey(KeyProperties keyProps, byte[] source)
        {
            byte[] result = null;

            SymmetricAlgorithm symmetricAlgorithm = null;
            if (keyProps.KeyAlgorithm == KeyAlgorithms.Rijndael)
                symmetricAlgorithm = new RijndaelManaged();
            else
                if (keyProps.KeyAlgorithm == KeyAlgorithms.RC2)
                    symmetricAlgorithm = new RC2CryptoServiceProvider();
                else
                    if (keyProps.KeyAlgorithm == KeyAlgorithms.DES)
                        symmetricAlgorithm = new DESCryptoServiceProvider();
                    else
                        if (keyProps.KeyAlgorithm == KeyAlgorithms.TripleDES)
                            symmetricAlgorithm = new TripleDESCryptoServiceProvider();

            if (symmetricAlgorithm != null)
            {
                symmetricAlgorithm.IV = keyProps.InitialVector;
                symmetricAlgorithm.Key = keyProps.EncryptionKey;
                symmetricAlgorithm.Mode = CipherMode.CBC;

                MemoryStream memoryStream = new MemoryStream(source);

                // Create the decrytor from the instanciated Rijndael.
                // The memoryStream already contains the encrypted data. No need to write it down.
                // So I just need to read.
                // The source passed to the method constructor is an encrypted array of bytes.
                // At the end the expected result is an unmodified array of bytes in result.
                CryptoStream cryptStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read);
                // The buffer is sized to the ciphertext because padded plaintext is never longer.
                // The loop gathers short reads, and Resize cuts the array to the bytes actually
                // produced.
                result = new byte[source.Length];
                int total = 0;
                int read;
                while ((read = cryptStream.Read(result, total, result.Length - total)) > 0)
                    total += read;
                Array.Resize(ref result, total);

                memoryStream.Close();
                cryptStream.Close();
            }
            return result;
        }

        private ICryptoTransform getSymmDecryptor(KeyProperties keyProps)
        {
            SymmetricAlgorithm symmetricAlgorithm = null;
            ICryptoTransform result = null;

            if (keyProps.KeyAlgorithm == KeyAlgorithms.Rijndael)
                symmetricAlgorithm = new RijndaelManaged();
            else
                if (keyProps.KeyAlgorithm == KeyAlgorithms.RC2)
                    symmetricAlgorithm = new RC2CryptoServiceProvider();
                else
                    if (keyProps.KeyAlgorithm == KeyAlgorithms.DES)
                        symmetricAlgorithm = new DESCryptoServiceProvider();
                    else
                        if (keyProps.KeyAlgorithm == KeyAlgorithms.TripleDES)
                            symmetricAlgorithm = new TripleDESCryptoServiceProvider();

            if (symmetricAlgorithm != null)
            {
                symmetricAlgorithm.IV = keyProps.InitialVector;
                symmetricAlgorithm.Key = keyProps.EncryptionKey;
                symmetricAlgorithm.Mode = CipherMode.CBC;
                result = symmetricAlgorithm.CreateDecryptor();
            }

            return result;
        }

        private byte[] decryptUsingAsymmKey(KeyProperties keyProps, byte[] source)
        {
            AsymmetricAlgorithm asymmetricAlgorithm = null;

            byte[] result = null;
            if (keyProps.KeyAlgorithm == KeyAlgorithms.RSA)
            {
                asymmetricAlgorithm = new RSACryptoServiceProvider();
                asymmetricAlgorithm.FromXmlString((string)keyProps.Reserved);
                // The padding flag must match the one used in encryptUsingAsymmKey.
                result = ((RSACryptoServiceProvider)asymmetricAlgorithm).Decrypt(source, false);
            }

            return result;
        }

        //-------------------------------------------------public methods
        public KeysHandler(byte[] providerEntropy)
        {
            // By default, data lives in the folder of the executing assembly.
            this.pathOfData = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.entropy = providerEntropy;
            keys = new KeysCollection();
            hashes = new HashesCollection();
        }

        /// <summary>
        /// Returns private keys collection of the local authentication domain
        /// </summary>
        public KeysCollection Keys
        {
            get
            {
                return this.keys;
            }
            set
            {
                this.keys = value;
            }
        }

        /// <summary>
        /// Returns hash values collection of the local authentication domain
        /// </summary>
        public HashesCollection Hashes
        {
            get
            {
                return this.hashes;
            }
            set
            {
                this.hashes = value;
            }
        }

        /// <summary>
        /// Creates a password derived cryptographic key.
        /// </summary>
        /// <param name="algorithm">Algorithm used for hash generation</param>
        /// <param name="keyEncoding">Char encoding type must be used to gather the key ingredients provided by keyProps</param>
        /// <param name="password">Derivation criteria, e.g. the password</param>
        /// <param name="initVector">An initialization vector to be used for the key</param>
        /// <param name="saltValue">An extra key for cryptographic features</param>
        /// <param name="iterations">Number of times the password hash is hashed again and again</param>
        /// <param name="keySize">Size of the key</param>
        /// <returns>A key suitable for either symmetric or asymmetric algorithms</returns>
        public KeyProperties CreatePwdDerivedKey(HashAlgorithms algorithm, Encoding keyEncoding, string password, string initVector, string saltValue, int iterations, SizeOfKey keySize)
        {
            // A null password throws NullReferenceException here, before any other check.
            if (password.Length == 0)
                throw new ApplicationException("Invalid password length.");
            byte[] initVectorBytes;
            byte[] saltValueBytes;
            PasswordDeriveBytes passwordDeriveBytes;
            
            // Encoding has no == operator of its own, so these tests compare references. Only the
            // shared Encoding.ASCII, Encoding.Unicode and Encoding.UTF8 instances match. Another
            // instance of the same encoding ends in "Invalid encoding."
            if (keyEncoding == Encoding.ASCII)
            {
                if (initVector.Length != 16)
                    throw new ApplicationException("Invalid initial vector length. Must be equal to 16 characters.");
                initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            }
            else if (keyEncoding == Encoding.Unicode)
            {
                    // Rijndael's default block is 128 bits, so the IV must be 16 bytes. That is 16
                    // ASCII characters, 8 UTF-16 characters at 2 bytes each, or any UTF-8 string
                    // whose encoding is exactly 16 bytes.
                    if (initVector.Length != 8)
                        throw new ApplicationException("Invalid initial vector length. Must be equal to 8 characters.");
                    initVectorBytes = Encoding.Unicode.GetBytes(initVector);
                    saltValueBytes = Encoding.Unicode.GetBytes(saltValue);
                }
                else if (keyEncoding == Encoding.UTF8) 
                    {
                        if (Encoding.UTF8.GetByteCount(initVector) != 16)
                            throw new ApplicationException("Invalid initial vector length. Must be equal to 16 bytes.");
                        initVectorBytes = Encoding.UTF8.GetBytes(initVector);
                        saltValueBytes = Encoding.UTF8.GetBytes(saltValue);
                    } 
                    else
                        throw new ApplicationException("Invalid encoding.");
            switch (algorithm)
            {
                case HashAlgorithms.MD5:
                    passwordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, "MD5", iterations);
                    break;
                case HashAlgorithms.SHA1:
                    passwordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, "SHA1", iterations);
                    break;
                case HashAlgorithms.SHA256:
                    passwordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, "SHA256", iterations);
                    break;
                case HashAlgorithms.SHA384:
                    passwordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, "SHA384", iterations);
                    break;
                case HashAlgorithms.SHA512:
                    passwordDeriveBytes = new PasswordDeriveBytes(password, saltValueBytes, "SHA512", iterations);
                    break;
                default:
                    throw new ApplicationException("Invalid hash algorithm.");
            }
            // keySize is in bits, so TwoFiftySix gives 32 bytes. Only 128, 192 and 256 give a
            // length Rijndael accepts (16, 24 or 32 bytes). Other sizes pass here and fail later,
            // when the key is assigned during encryption.
            byte[] keyBytes = passwordDeriveBytes.GetBytes((int)keySize / 8);

            // Create a new instance of the Key Properties class with all info about the new key.
            // The key itself is placed in both encryptionkey and privatekey placeholders. This is a password-derived key, and no
            // asymmetric encryption will be performed with it.
            // The reserved property is left unused.
            return new KeyProperties(algorithm, KeyAlgorithms.None, keyBytes, keyBytes, initVectorBytes, null);
        }

        /// <summary>
        /// Creates a symmetric key pair.
        /// </summary>
        /// <param name="algorithm">Identifies the algorithm that will use this key</param>
        /// <param name="keySize">Can be READ ONLY if specified key size is engine specific; as with 3DES</param>
        /// <returns>A key suitable for symmetric cryptographic algorithms</returns>
        public KeyProperties CreateSymmKey(KeyAlgorithms algorithm, SizeOfKey keySize)
        {
            KeyProperties result = null;
            SymmetricAlgorithm symmetricAlgorithm = null;

            // Generate the symmetric algorithm
            if (algorithm == KeyAlgorithms.DES)
            {
                // DES keys are fixed at 64 bits, 8 bytes, including parity bits.
                if (keySize != SizeOfKey.SixtyFour)
                    throw new ApplicationException("Invalid key size. Only 64 is allowed.");
                symmetricAlgorithm = new DESCryptoServiceProvider();
            }
            else
                if (algorithm == KeyAlgorithms.RC2)
                {
                    if (keySize != SizeOfKey.Fourty && keySize != SizeOfKey.SixtyFour && keySize != SizeOfKey.OneTwentyEight)
                        throw new ApplicationException("Invalid key size. Only 40, 64 or 128 are allowed.");
                    symmetricAlgorithm = new RC2CryptoServiceProvider();
                }
                else
                    if (algorithm == KeyAlgorithms.Rijndael)
                    {
                        if (keySize != SizeOfKey.OneTwentyEight && keySize != SizeOfKey.OneNinetyTwo && keySize != SizeOfKey.TwoFiftySix)
                            throw new ApplicationException("Invalid key size. Only 128, 192 or 256 are allowed.");
                        symmetricAlgorithm = new RijndaelManaged();
                    }
                    else
                        if (algorithm == KeyAlgorithms.TripleDES)
                        {
                            if (keySize != SizeOfKey.OneTwentyEight && keySize != SizeOfKey.OneNinetyTwo)
                                throw new ApplicationException("Invalid key size. Only 128 or 192 are allowed.");
                            symmetricAlgorithm = new TripleDESCryptoServiceProvider();
                        }

            // Create a new instance of the key properties class with all the info about the new key
            // The reserved property is left unused.
            if (symmetricAlgorithm != null)
            {
                // Setting KeySize discards any key already generated, so the Key read afterwards
                // is a new random key of that size. Both reads of Key return the same bytes.
                // Examples: TripleDES 128 gives 16 bytes, RC2 40 gives 5 bytes, DES gives 8 bytes.
                // The IV is 8 bytes for DES, RC2 and TripleDES and 16 bytes for Rijndael.
                symmetricAlgorithm.KeySize = (int)keySize;
                result = new KeyProperties(HashAlgorithms.None, algorithm, symmetricAlgorithm.Key, symmetricAlgorithm.Key, symmetricAlgorithm.IV, null);
            }
            else
                throw new ApplicationException("Invalid symmetric key algorithm.");

            return result;
        }

        /// <summary>
        /// Creates an asymmetric key pair-pair.
        /// </summary>
        /// <param name="algorithm">Identifies the algorithm that will use this key</param>
        /// <param name="keyContainer">Name of the key container</param>
        /// <returns>A key suitable for asymmetric cryptographic algorithms</returns>
        public KeyProperties CreateAsymmKey(KeyAlgorithms algorithm, string keyContainer, SizeOfKey keySize)
        {
            KeyProperties result = null;
            AsymmetricAlgorithm asymmAlg;
            CspParameters parameters = new CspParameters();
            parameters.KeyContainerName = keyContainer;
            asymmAlg = null;

            if (algorithm == KeyAlgorithms.RSA)
            {
                if (keySize != SizeOfKey.ThreeEightyFour && keySize != SizeOfKey.FiveHundredTwelve && keySize != SizeOfKey.OneThousandTwentyFour &&
                    keySize != SizeOfKey.TwoThousandFourtyEight && keySize != SizeOfKey.FourThousandNinetySix && keySize != SizeOfKey.EightThousandOneNinetyTwo &&
                    keySize != SizeOfKey.SixteenThousandThreeEightyFour)
                    throw new ApplicationException("Invalid key size. Only 384, 512, 1024, 2048, 4096, 8192 or 16384 are allowed.");
                // With a container name, the generated key pair is tied to that named key
                // container.
                asymmAlg = new RSACryptoServiceProvider((int)keySize, parameters);
            }

            // Create a new instance of the key properties class with all the info about the new key.
            // The RSA key, as XML, is stored in the Reserved portion of the object.
            if (asymmAlg != null)
            {
                asymmAlg.KeySize = (int)keySize;
                // ToXmlString(true) includes the private parameters, so Reserved carries the whole
                // key pair. The same object serves both encryptUsingAsymmKey and
                // decryptUsingAsymmKey.
                result = new KeyProperties(HashAlgorithms.None, algorithm, null, null, null, asymmAlg.ToXmlString(true));
            }
            else
                throw new ApplicationException("Invalid asymmetric algorithm.");

            return result;
        }

        /// <summary>
        /// Creates a hash object and then places it in a new instance of HashProperties instance.
        /// </summary>
        /// <param name="source">Object to be hashed</param>
        /// <param name="hashEncoding">The way the object is converted to custom byte</param>
        /// <param name="algorithm">The hash algorithm which will be used to hash the source</param>
        public HashProperties CreateHash(string source, HashEncoding hashEncoding, HashAlgorithms algorithm, object reservedValue)
        {
            Encoding sourceEncoding;
            // An unknown HashEncoding falls back to ASCII. ASCII turns non-ASCII characters into
            // '?', so such strings can hash alike. The stored hashEncoding lets a later hash
            // repeat the same conversion.
            if (hashEncoding == HashEncoding.ASCII)
                sourceEncoding = Encoding.ASCII;
            else if (hashEncoding == HashEncoding.Unicode)
                    sourceEncoding = Encoding.Unicode;
                 else if (hashEncoding == HashEncoding.UTF8)
                        sourceEncoding = Encoding.UTF8;
                    else
                        sourceEncoding = Encoding.ASCII;
            // The algorithm and encoding are kept with the digest so the same input can be hashed
            // again for comparison.
            return new HashProperties(algorithm, hashEncoding, this.CreateHash(sourceEncoding.GetBytes(source), algorithm), reservedValue);
       }

        /// <summary>
        /// Creates a hash from an array of bytes and returns the cyphered array of bytes of the hashed source.
        /// </summary>
        /// <param name="source">Byte array to convert to a hash</param>
        /// <param name="algorithm">Hash algorithm</param>
        /// <returns>Hashed byte array</returns>
        public byte[] CreateHash(byte[] source, HashAlgorithms algorithm)
        {
            byte[] result = null;
            // An unlisted algorithm, including None, returns null rather than throwing.
            switch (algorithm)
            {
                case HashAlgorithms.MD5:
                    result = (new MD5CryptoServiceProvider()).ComputeHash(source);
                    break;
                case HashAlgorithms.SHA1:
                    result = (new SHA1CryptoServiceProvider()).ComputeHash(source);
                    break;
                case HashAlgorithms.SHA256:
                    result = (new SHA256Managed()).ComputeHash(source);
                    break;
                case HashAlgorithms.SHA384:
                    result = (new SHA384Managed()).ComputeHash(source);
                    break;
                case HashAlgorithms.SHA512:
                    result = (new SHA512Managed()).ComputeHash(source);
                    break;
            }
            return result;
        }

        //-------------encruption 
        /// <summary>
        /// Encrypts a byte array using the key object.
        /// 
        /// WARNING: some symmetric ciphers may complain if the source array is not byte-padded.
        /// </summary>
        /// <param name="key">Cryptographic key, password derived, symmetric or asymmetric</param>
        /// <param name="source">Raw bytes suitable for encryption</param>
        /// <returns>Encrypted byte array (ciphertext)</returns>
        public byte[] Encrypt(KeyProperties key, byte[] source)
        {
            byte[] result = null;

            // A key whose KeyAlgorithm and HashAlgorithm are both None returns null here rather
            // than throwing.
            if (key.KeyAlgorithm == KeyAlgorithms.None)
            {
                if (key.HashAlgorithm != HashAlgorithms.None)
                    result = this.encryptUsingPwdDerivedKey(key, source);
            }
            else
                if (key.KeyAlgorithm == KeyAlgorithms.RSA)
                    result = this.encryptUsingAsymmKey(key, source);
                else // The others
                    result = this.encryptUsingSymmKey(key, source);

            return result;
        }

        /// <summary>
        /// Byte encrypted equivalent of string.
        /// </summary>
        /// <returns>Byte converted and encrypted.</returns>
        public string Encrypt(KeyProperties key, string source, Encoding encEncoding)
        {
            byte[] sourceBytes;
            string result = "";
            // Matching is by reference to the shared Encoding instances. Any other encoding skips
            // encryption and returns an empty string. The ciphertext is returned as Base64.
            if (encEncoding == Encoding.ASCII)
            {
                sourceBytes = this.Encrypt(key, Encoding.ASCII.GetBytes(source));
                result = Convert.ToBase64String(sourceBytes);
            }
            else if (encEncoding == Encoding.Unicode)
                {
                    sourceBytes = this.Encrypt(key, Encoding.Unicode.GetBytes(source));
                    result = Convert.ToBase64String(sourceBytes);
                }
                else if (encEncoding == Encoding.UTF8)
                    {
                        sourceBytes = this.Encrypt(key, Encoding.UTF8.GetBytes(source));
                        result = Convert.ToBase64String(sourceBytes);
                    }

            return result;
        }

        /// <summary>
        /// Serializes an object to be persistent.
        /// </summary>
        public void Serialize(KeyProperties key, object source, string path)
        {
            BinaryFormatter binaryFormatter;
            StreamWriter streamWriter = null;
            CryptoStream encStream = null;

            try
            {
                binaryFormatter = new BinaryFormatter();
                // The StreamWriter is used only for its BaseStream. The file at path is created,
                // or truncated if it exists.
                streamWriter = new StreamWriter(path);

                // getSymmEncryptor yields a transform only for Rijndael, RC2, DES and TripleDES
                // keys. Password-derived and RSA keys give null. Deserialize must be given the
                // same key and IV.
                encStream = new CryptoStream(streamWriter.BaseStream, this.getSymmEncryptor(key), CryptoStreamMode.Write);
                 binaryFormatter.Serialize(encStream, source);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                try
                {
                    // Closing the CryptoStream writes the final padded block and also closes the
                    // file stream beneath it. The inner finally still closes the file when the
                    // CryptoStream was never created.
                    if (encStream != null)
                        encStream.Close();
                }
                finally
                {
                    if (streamWriter != null)
                        streamWriter.BaseStream.Close();
                }
            }
        }

        /// <summary>
        /// Deserializes an object; i.e. creates an object from a desired file.
        /// </summary>
        public object Deserialize(KeyProperties key, string path)
        {
            object desObject = null;
            BinaryFormatter binaryFormatter;
            StreamReader streamReader = null;
            CryptoStream decStream = null;

            try
            {
                binaryFormatter = new BinaryFormatter();
                streamReader = new StreamReader(path);

                // The key must be the same symmetric key, with the same IV, that was passed to
                // Serialize for this file.
                decStream = new CryptoStream(streamReader.BaseStream, this.getSymmDecryptor(key), CryptoStreamMode.Read);
                desObject = binaryFormatter.Deserialize(decStream);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                try
                {
                    if (decStream != null)
                        decStream.Close();
                }
                finally
                {
                    if (streamReader != null)
                        streamReader.BaseStream.Close();
                }
            }
            return desObject;
        }


        /// <summary>
        /// Decrypts a ciphertext array of bytes.
        /// </summary>
        /// <param name="key">Cryptographic key, password derived, symmetric or asymmetric</param>
        /// <param name="source">Ciphertext array of bytes</param>
        /// <returns>Cleartext array of bytes</returns>
        public byte[] Decrypt(KeyProperties key, byte[] source)
        {
            byte[] result = null;

            // The dispatch mirrors Encrypt, so a key decrypts what it encrypted only through the
            // same branch.
            if (key.KeyAlgorithm == KeyAlgorithms.None)
            {
                if (key.HashAlgorithm != HashAlgorithms.None)
                    result = this.decryptUsingPwdDerivedKey(key, source);
            }
            else
                if (key.KeyAlgorithm == KeyAlgorithms.RSA)
                    result = this.decryptUsingAsymmKey(key, source);
                else // The others
                    result = this.decryptUsingSymmKey(key, source);
            return result;
        }

        /// <summary>
        /// Byte decrypted equivalent of string.
        /// </summary>
        /// <returns>Byte converted and decrypted.</returns>
        public string Decrypt(KeyProperties key, string source, Encoding encEncoding)
        {
            byte[] sourceBytes;
            string result = "";
            byte[] encSourceBytes;

            // The encoding must be the one given to Encrypt, or the text comes back garbled. An
            // unmatched encoding returns an empty string without decrypting.
            if (encEncoding == Encoding.ASCII)
            {
                encSourceBytes = Convert.FromBase64String(source);
                sourceBytes = this.Decrypt(key, encSourceBytes);
                result = Encoding.ASCII.GetString(sourceBytes);
            }
            else if (encEncoding == Encoding.Unicode)
                {
                    encSourceBytes = Convert.FromBase64String(source);
                    sourceBytes = this.Decrypt(key, encSourceBytes);
                    result = Encoding.Unicode.GetString(sourceBytes);
                }
                else if (encEncoding == Encoding.UTF8)
                    {
                        encSourceBytes = Convert.FromBase64String(source);
                        sourceBytes = this.Decrypt(key, encSourceBytes);
                        result = Encoding.UTF8.GetString(sourceBytes);
                    }

            return result;
        }

        //---------------------------Collection Functions
        /// <summary>
        /// This Function loads collections.ATTENTION: Calling this method, erases current data in Collections.
        /// </summary>
        /// <param name="sourcePath">The source to load keys and hashes from</param>
        public void LoadLocalCollections(string sourcePath, ref KeysCollection targetKeys, ref HashesCollection targetHashValues)
        {
            // A non-null sourcePath replaces pathOfData for every later call, including saves
            // given a null path. The Save methods never change pathOfData.
            if (sourcePath != null)
                this.pathOfData = sourcePath;
            // The results go to the ref arguments only. This instance's keys and hashes fields are
            // left as they were.
            targetKeys = KeysCollection.Load(this.pathOfData);
            targetHashValues = HashesCollection.Load(this.pathOfData);
        }

        /// <summary>
        /// This Function Saves Collections.
        /// </summary>
        /// <param name="targetPath">The target to save keys and hashed in.</param>
        public   void SaveLocalCollections(string targetPath, KeysCollection targetKeys, HashesCollection targetHashValues) 
        {
            if (targetPath == null)
                KeysCollection.Save(this.pathOfData, targetKeys);
            else
                KeysCollection.Save(targetPath, targetKeys);

            if (targetPath == null)
                HashesCollection.Save(this.pathOfData, targetHashValues);
            else
                HashesCollection.Save(targetPath, targetHashValues);
        }

        // This method loads Collections from Crypto Key.
        public void LoadLocalEncryptedCollections(string sourcePath, ref KeysCollection targetKeys, ref HashesCollection targetHashValues)
        {
            if (sourcePath != null)
                this.pathOfData = sourcePath;
            // The entropy must equal the one used when the files were saved. The handler must
            // therefore be built with the same providerEntropy.
            targetKeys = KeysCollection.Load(this.pathOfData, this.entropy);
            targetHashValues = HashesCollection.Load(this.pathOfData, this.entropy);
        }

        // This method saves Collections on Crypto Key.
        public void  SaveLocalEncryptedCollections(string targetPath, KeysCollection targetKeys, HashesCollection targetHashValues) 
        {
            // A null targetPath falls back to pathOfData, which reflects the last non-null path
            // given to a Load method.
            if (targetPath == null)
                KeysCollection.Save(this.pathOfData, targetKeys, this.entropy);
            else
                KeysCollection.Save(targetPath, targetKeys, this.entropy);

            if (targetPath == null)
                HashesCollection.Save(this.pathOfData, targetHashValues, this.entropy);
            else
                HashesCollection.Save(targetPath, targetHashValues, this.entropy);
        }

        // This method saves collections on another domain.
        public void  SaveRemoteCollections(KeysCollection keys, HashesCollection hashValues, string targetPath, KeyProperties publicKey) 
        {
            if (targetPath == null)
                targetPath = this.pathOfData;

            // A new RijndaelManaged comes with its own random key and IV, 256-bit and 128-bit by
            // default. Every call therefore protects the collections under a fresh key, which is
            // then wrapped with the RSA public key below.
            RijndaelManaged symmKey = new RijndaelManaged();
            KeysCollection.Save(targetPath, keys, symmKey);
            HashesCollection.Save(targetPath, hashValues, symmKey);
            // The IV and the key are wrapped separately. At 16 and 32 bytes, both fit under the
            // PKCS#1 v1.5 limit even for a 384-bit key (37 bytes). publicKey must be an RSA key;
            // otherwise the wrap yields null.
            byte[] encryptedIV = this.encryptUsingAsymmKey(publicKey, symmKey.IV);

            byte[] encryptedKey = this.encryptUsingAsymmKey(publicKey, symmKey.Key);

            // Save decrypting parameters
            StreamWriter writer = new StreamWriter(Path.Combine(targetPath, "SK.bdt"), false, Encoding.ASCII);
            // The IV is written on the first line and the key on the second. LoadRemoteCollections
            // reads them back in that order.
            writer.WriteLine(Convert.ToBase64String(encryptedIV, 0, encryptedIV.Length));
            writer.WriteLine(Convert.ToBase64String(encryptedKey, 0, encryptedKey.Length));
            writer.Close();
        }

        // This method loads collections on another domain.
        public void LoadRemoteCollections(ref KeysCollection keys, ref HashesCollection hashValues, string sourcePath, KeyProperties privateKey)
        {
            // These are cleared first, so the caller's variables hold null rather than stale
            // collections if anything below throws.
            keys = null;
            hashValues = null;

            // Load decrypting parameters
            StreamReader reader = new StreamReader(Path.Combine(sourcePath, "SK.bdt"), Encoding.ASCII);
            byte[] encryptedIV;
            byte[] encryptedKey;
            try
            {
                encryptedIV = Convert.FromBase64String(reader.ReadLine());
                encryptedKey = Convert.FromBase64String(reader.ReadLine());

                // After these calls the variables hold the unwrapped IV and key. privateKey must
                // include the private RSA parameters.
                encryptedIV = this.decryptUsingAsymmKey(privateKey, encryptedIV);
                encryptedKey = this.decryptUsingAsymmKey(privateKey, encryptedKey);
            }
            finally
            {
                reader.Close();
            }

            // These restore the key and IV that SaveRemoteCollections generated and wrapped.
            RijndaelManaged symmKey = new RijndaelManaged();
            symmKey.IV = encryptedIV;
            symmKey.Key = encryptedKey;

            keys = KeysCollection.Load(sourcePath, symmKey);
            hashValues = HashesCollection.Load(sourcePath, symmKey);
        }
    }
}
