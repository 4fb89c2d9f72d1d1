using System;
using System.Security.Cryptography;

namespace CyreZo
{
    /// <summary>
    /// The store the Data Protection API protects data for
    /// </summary>
    public enum Store
    {
        USE_USER_STORE = DataProtectionScope.CurrentUser    //protected for the current user
    }
}
