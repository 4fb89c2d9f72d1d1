using System;

namespace CyreZo
{
    /// <summary>
    /// Algorithms a key is made for
    /// </summary>
    public enum KeyAlgorithms
    {
        None,
        RSA,
        Rijndael,
        RC2,
        DES,
        TripleDES
    }
}
