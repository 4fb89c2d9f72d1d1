using System;
using System.Security.Cryptography;

namespace CyreZo
{
    /// <summary>
    /// Protects data with the Data Protection API (DPAPI) and an entropy
    /// </summary>
    public class KeysProtector
    {
        private DataProtectionScope scope;      //the store data is protected for

        //instantiating a protector for the given store
        public KeysProtector(Store newStore)
        {
            scope = (DataProtectionScope)newStore;
        }

        /// <summary>
        /// Protects the data
        /// </summary>
        /// <param name="plainData">the data to be protected</param>
        /// <param name="entropy">the entropy the data is protected with</param>
        /// <returns>The protected data</returns>
        public byte[] Encrypt(byte[] plainData, byte[] entropy)
        {
            return ProtectedData.Protect(plainData, entropy, scope);
        }

        /// <summary>
        /// Unprotects data protected by Encrypt
        /// </summary>
        /// <param name="protectedData">the protected data</param>
        /// <param name="entropy">the entropy the data was protected with</param>
        /// <returns>The plain data</returns>
        public byte[] Decrypt(byte[] protectedData, byte[] entropy)
        {
            return ProtectedData.Unprotect(protectedData, entropy, scope);
        }
    }
}
