using System;
using System.Collections;
using System.Runtime.Serialization;

namespace CyreZo
{
    /// <summary>
    /// Lets a formatter make only the types a saved keys or hashes collection holds
    /// </summary>
    internal class CollectionsBinder : SerializationBinder
    {
        private static readonly Type[] allowedTypes = { typeof(KeysCollection), typeof(HashesCollection), typeof(KeyProperties), typeof(HashProperties),
                                                        typeof(KeyAlgorithms), typeof(HashAlgorithms), typeof(HashEncoding), typeof(Hashtable) };

        /// <summary>
        /// Returns the allowed type of the given name and refuses any other
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type type in allowedTypes)
                if (type.FullName == typeName)
                    return type;
            throw new SerializationException("The type " + typeName + " is not allowed in a collection file.");
        }
    }
}
