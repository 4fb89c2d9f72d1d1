using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;

namespace CyreZo
{
    /// <summary>
    /// A collection of all private/public keys which are supposed to be shared amongst interdependent processes
    /// </summary>
    [Serializable]
    public class KeysCollection : System.Collections.DictionaryBase
    {
     
        /// <summary>
        /// Adding a new key key/key property couple to the collection
        /// </summary>
        /// <param name="key">the key</param>
        /// <param name="value">the key's properties object</param>
        public void Add(String key, KeyProperties value)
        {
            // Duplicate or null keys throw from the underlying Hashtable, so test Contains first
            // when a name may already be present.
            base.Dictionary.Add(key, value);
        }




        /// <summary>
        /// The value for a key
        /// </summary>
        public KeyProperties this[String key]
        {
            get
            {
                // An unknown key yields null, not an exception.
                return (KeyProperties)base.Dictionary[key];
            }
        }

        /// <summary>
        /// Detecting if there exists a certain key in the collection
        /// </summary>
        /// <param name="key">the target key which is sought</param>
        /// <returns>True if exists, false otherwise</returns>
        public bool Contains(String key)
        {
            return base.Dictionary.Contains(key);
        }

        /// <summary>
        /// Removes a key from the collection
        /// </summary>
        /// <param name="key">key to be removed</param>
        public void Remove(String key)
        {
            // Removing an absent key is a no-op.
            base.Dictionary.Remove(key);
        }

        /// <summary>
        /// All key names in the collection
        /// </summary>
        public ICollection Keys
        {
            // This is a live view, so adding or removing entries while enumerating it throws
            // InvalidOperationException.
            get { return base.Dictionary.Keys; }
            
        }

        /// <summary>
        /// All key properties in the collection
        /// </summary>
        public ICollection Values
        {
            get { return base.Dictionary.Values; }
            
        }

        /// <summary>
        /// Serializes the collection
        /// </summary>
        /// <param name="targetPath">The path where the collection is serialized to</param>
        /// <param name="col">the collection to be serialized</param>
        internal static void Save(String targetPath, KeysCollection col)
        {
            BinaryFormatter formatter;
            StreamWriter writer = null;

            try
            {
                formatter = new BinaryFormatter();
                // All KeysCollection Save and Load overloads share the fixed file name KC.bdt in
                // the given folder, so each file must be read by the Load matching its Save. An
                // existing file is overwritten.
                writer = new StreamWriter(Path.Combine( targetPath ,"KC.bdt"));
                // Writing to BaseStream keeps the writer's text encoding out of the serialized
                // bytes.
                formatter.Serialize(writer.BaseStream, col);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (writer != null)
                { writer.Close(); writer = null; }
            }


        }

        /// <summary>
        /// Serilizes the collection for saving
        /// </summary>
        /// <param name="targetPath">The location where the collection is to be serialized to</param>
        /// <param name="col">the collection to be serialized</param>
        /// <param name="symmKey">The symmetric key used to veil the collection for confidentiality</param>
        internal static void Save(String targetPath, KeysCollection col, RijndaelManaged symmKey)
        {
            BinaryFormatter formatter;
            StreamWriter writer = null;
            CryptoStream cs = null;

            try
            {
                formatter = new BinaryFormatter();
                writer = new StreamWriter(Path.Combine( targetPath ,"KC.bdt"));
                // The matching Load must be given a RijndaelManaged with the same Key and IV, or
                // the file cannot be decrypted into a collection.
                cs = new CryptoStream(writer.BaseStream, symmKey.CreateEncryptor(symmKey.Key, symmKey.IV), CryptoStreamMode.Write);
                formatter.Serialize(cs, col);
                // This flushes the last padded block and must come before the writer is closed in
                // finally; skipping it leaves a truncated ciphertext that fails to decrypt.
                cs.FlushFinalBlock();

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (writer != null)

                { writer.Close(); writer = null; }



            }


        }



        /// <summary>
        /// Serializes the collection into a file (protection by entropy)
        /// </summary>
        /// <param name="pathOfData">The path where the collection is serialized to</param>
        /// <param name="col">the collection to be serialized</param>
        /// <param name="entropy">The entropy to protect the collection with</param>
        internal static void Save(String pathOfData, KeysCollection col, byte[] entropy)
        {
            BinaryFormatter formatter;
            MemoryStream ms=null;
            FileStream fs=null;

            try
            {
                formatter = new BinaryFormatter();
                // Load with entropy uses the same store flag, and decryption only works with the
                // same entropy bytes.
                KeysProtector protector = new KeysProtector(Store.USE_USER_STORE);
                ms = new MemoryStream();
                // Serialization goes to memory first because the protector encrypts one whole byte
                // array, not a stream.
                formatter.Serialize(ms, col);
                
                byte[] toBeSaved = ms.ToArray();

                toBeSaved = protector.Encrypt(toBeSaved, entropy);
                ms.Flush();
                // FileMode.Create truncates any existing KC.bdt, so older contents never remain
                // after the new bytes.
                fs = new FileStream(Path.Combine( pathOfData,"KC.bdt"), FileMode.Create, FileAccess.Write);
                fs.Write(toBeSaved, 0, toBeSaved.Length);
            
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (fs != null) { fs.Close(); fs = null;  }
                if (ms != null) { ms.Close(); ms = null;  }
            }


        }

        /// <summary>
        /// Loads an collection previously serialized to disk
        /// </summary>
        /// <param name="sourcePath">The location where the collection is saved</param>
        /// <returns>A Keys Collection</returns>
        internal static KeysCollection Load(String sourcePath)
        {
            BinaryFormatter formatter;
            KeysCollection col = null;
            StreamReader reader = null;
            try
            {
                formatter = new BinaryFormatter();
                // The binder is set before Deserialize, so every stored type is resolved through
                // CollectionsBinder.
                formatter.Binder = new CollectionsBinder();
                // A missing file throws FileNotFoundException here; unlike the entropy overload,
                // no empty collection is returned.
                reader = new StreamReader(Path.Combine( sourcePath,"KC.bdt"));
                // A file whose root object is not a KeysCollection makes this cast throw
                // InvalidCastException.
                col = (KeysCollection)formatter.Deserialize(reader.BaseStream);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                { reader.Close(); reader = null; }
            }

            return col;
        }

        /// <summary>
        /// Deserializes the Key collectio  by loading it into memory
        /// </summary>
        /// <param name="sourcePath">the location of the file containing the serialized collection</param>
        /// <param name="symmKey">the symmetric Key to unveil the serialized collection</param>
        /// <returns>A KeysCollection object</returns>
        internal static KeysCollection Load(String sourcePath, RijndaelManaged symmKey)
        {
            BinaryFormatter formatter;
            KeysCollection col = null;
            StreamReader reader = null;
            CryptoStream cs = null;
            try
            {
                formatter = new BinaryFormatter();
                formatter.Binder = new CollectionsBinder();
                reader = new StreamReader(Path.Combine( sourcePath,"KC.bdt"));
                // Key and IV must equal those used when saving; otherwise the usual result is a
                // CryptographicException on padding or a failure inside Deserialize.
                cs = new CryptoStream(reader.BaseStream, symmKey.CreateDecryptor(symmKey.Key, symmKey.IV), CryptoStreamMode.Read);
                col = (KeysCollection)formatter.Deserialize(cs);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                { reader.Close(); reader = null; }
            }

            return col;

        }



        /// <summary>
        /// Loads an entropy protected collection previously serialized to disk
        /// </summary>
        /// <param name="pathOfData">The location where the collection is saved</param>
        /// <param name="entropy">The entropy to unprotect the file the collection is saved in</param>
        /// <returns>A Keys Collection</returns>
        internal static KeysCollection Load(String pathOfData, byte[] entropy)
        {
            BinaryFormatter formatter;
            KeysCollection col = null;
            MemoryStream ms = null;
            FileStream fs = null;
            
            try
            {
                // When no file exists yet, an empty collection is returned so a first run needs no
                // saved state.
                if (File.Exists(Path.Combine( pathOfData,"KC.bdt")))
                {
                    formatter = new BinaryFormatter();
                    KeysProtector protector = new KeysProtector(Store.USE_USER_STORE);
                    fs = new FileStream(Path.Combine( pathOfData,"KC.bdt"), FileMode.OpenOrCreate , FileAccess.Read);

                    byte[] fileContents = new byte[fs.Length];
                    fs.Read(fileContents, 0, (int)fs.Length);
                    // The file holds protector output from the entropy Save, so it must be
                    // decrypted with the same entropy before deserializing.
                    fileContents = protector.Decrypt(fileContents, entropy);
                    ms = new MemoryStream(fileContents);
                    col = (KeysCollection)formatter.Deserialize(ms);
                }
                else
                { col = new KeysCollection(); }

            }
            catch (Exception)
            {
                col = new KeysCollection();
                throw;
            
            }
            finally
            {
                if (ms != null)
                { ms.Close();  }
                if (fs != null)
                { fs.Close();  }
            }

            return col;
        }
    }//End Class
}//End Namespace
