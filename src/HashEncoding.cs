using System;

namespace CyreZo
{
    /// <summary>
    /// Encoding of the plain text a hash is made of
    /// </summary>
    public enum HashEncoding
    {
        ASCII,
        Unicode,
        UTF8
    }
}
