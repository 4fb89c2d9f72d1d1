using System;
using System.Security.Cryptography;

namespace CyreZo
{
    /// <summary>
    /// Serializable hash object
    /// </summary>
    [Serializable]
    public class HashProperties
    {
        /// <summary>
        /// Field names and types make up the BinaryFormatter layout stored in HC.bdt, so renaming,
        /// retyping or removing a field can stop saved collections from loading.
        /// </summary>
        private HashAlgorithms hashAlgo;       //hash algorithm
        private HashEncoding encoding;         //source plain data encoding
        private byte[] hashValue;              //hased value
        private Object reservedValue;          //a reserved objetc

        //instantiating an object by supllying yhe required info
        internal HashProperties(HashAlgorithms newHashAlgo, HashEncoding newEncoding, byte[] newHashValue,Object newReserved)
        {
            hashAlgo = newHashAlgo;
            encoding = newEncoding;
            // The array is stored by reference, not copied, so later changes by the caller, or
            // through HashValue, alter the hash held here.
            hashValue = newHashValue;
            reservedValue = newReserved;
        }

        /// <summary>
        /// The hash algorithm type
        /// </summary>
        public HashAlgorithms HashAlgorithm
        {
            // There are no setters, so the values are fixed once the internal constructor has run.
            get { return hashAlgo; }
        }

        /// <summary>
        /// Source plain data encoding
        /// </summary>
        public HashEncoding SourceValueEncoding
        {
            get { return encoding; }
        }

        /// <summary>
        /// The hased value
        /// </summary>
        internal byte[] HashValue
        {
            get { return hashValue; }
        }

        /// <summary>
        /// A reserved object
        /// </summary>
        internal Object Reserved
        {
            get { return reservedValue; }
        }
    }
}
