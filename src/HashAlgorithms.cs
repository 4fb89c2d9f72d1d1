using System;

namespace CyreZo
{
    /// <summary>
    /// Hash algorithms a key or a hash can be made with
    /// </summary>
    public enum HashAlgorithms
    {
        None,
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
