using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;

namespace CyreZo
{
    /// <summary>
    /// A Hashes Collection is supposed to store hashes amongst a set of interelated processes* 
    /// with a particular relation amongst them (such as hashes genearted by the same user)
    /// </summary>
    [Serializable]
    public class HashesCollection : System.Collections.DictionaryBase
    {
     
        /// <summary>
        /// Adding a new hash kwy/hash property pair object
        /// </summary>
        /// <param name="key">the key</param>
        /// <param name="value">the hash properties object</param>
        public void Add(String key, HashProperties value)
        {
            // Duplicate and null keys throw here (ArgumentException and ArgumentNullException from
            // the underlying Hashtable), so check Contains first when a key may already exist.
            base.Dictionary.Add(key, value);
        }


        /// <summary>
        /// Accessor method for accessing a hash property object by its key
        /// </summary>
        public HashProperties this[String key]
        {
            get
            {
                // A missing key returns null, not an exception, so callers must test the result
                // for null.
                return (HashProperties)base.Dictionary[key];
            }
        }

        /// <summary>
        /// Searching and finding if a particular hash exists in the collection
        /// </summary>
        /// <param name="key">the target hash key</param>
        /// <returns>a Boolean; true if found </returns>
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
            // Removing a key that is not present does nothing.
            base.Dictionary.Remove(key);
        }


        /// <summary>
        /// The list of all keys(names) in the collection
        /// </summary>
        public ICollection Keys
        {
            // This is a live view of the dictionary, and changing the collection while enumerating
            // it throws InvalidOperationException.
            get { return base.Dictionary.Keys; }
            
        }


        /// <summary>
        /// list of all values in the collection
        /// </summary>
        public ICollection Values
        {
            get { return base.Dictionary.Values; }
            
        }

        /// <summary>
        /// serializing the collection to a file
        /// </summary>
        /// <param name="targetPath">Where the file is to be saved in</param>
        /// <param name="col">The collection object to be serialized</param>
        internal static void Save(String targetPath, HashesCollection col)
        {
            
            BinaryFormatter formatter;
            StreamWriter writer = null;
            
            try
            {
                formatter = new BinaryFormatter();
                // Every Save and Load overload uses the fixed name HC.bdt in the given folder, so
                // a file can only be read back by the Load matching the Save that wrote it.
                // StreamWriter creates or overwrites the file.
                writer = new StreamWriter(Path.Combine( targetPath,"HC.bdt"));
                // Serializing to BaseStream bypasses the writer's text encoding, so the file holds
                // raw formatter bytes.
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
        /// Serializes the collection by recieving a symmetric key to veil it
        /// </summary>
        /// <param name="targetPath">target path</param>
        /// <param name="col">the hashes collection</param>
        /// <param name="symmKey">the symmetric key</param>
        internal static void Save(String targetPath, HashesCollection col, RijndaelManaged symmKey)
        {
            BinaryFormatter formatter;
            StreamWriter writer = null;
            CryptoStream cs = null;
            
            
            try
            {
                formatter = new BinaryFormatter();
                writer = new StreamWriter(Path.Combine(targetPath,"HC.bdt" ));
                // Load with a RijndaelManaged needs the same Key and IV as used here, or
                // decryption fails or yields bytes that do not deserialize.
                cs = new CryptoStream(writer.BaseStream, symmKey.CreateEncryptor(symmKey.Key, symmKey.IV), CryptoStreamMode.Write);
                formatter.Serialize(cs, col);
                // This writes the final padded block and must run before the writer is closed in
                // finally, or the tail of the data is lost and Load cannot decrypt it.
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
        /// serializes the collection to the disk protecting it using a provided entropy
        /// </summary>
        /// <param name="pathOfData">the path where the file is to be saved in</param>
        /// <param name="col">the collection object to be serialized</param>
        /// <param name="entropy">the entropy to veil the collection object</param>
        internal static void Save(String pathOfData, HashesCollection col, byte[] entropy)
        {
            BinaryFormatter formatter;
            MemoryStream ms=null;
            FileStream fs=null;

            try
            {
                formatter = new BinaryFormatter();
                // Load with entropy builds its protector with the same store flag and must be
                // given the same entropy bytes.
                KeysProtector protector = new KeysProtector(Store.USE_USER_STORE);
                ms = new MemoryStream();
                // The whole collection is serialized to memory first because the protector
                // encrypts one complete byte array.
                formatter.Serialize(ms, col);
                
                byte[] toBeSaved = ms.ToArray();

                toBeSaved = protector.Encrypt(toBeSaved, entropy);
                ms.Flush();
                // FileMode.Create truncates an existing HC.bdt, so the previous contents are
                // replaced, not appended to.
                fs = new FileStream(Path.Combine( pathOfData,"HC.bdt"), FileMode.Create, FileAccess.Write);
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
        /// loads a serialized collection
        /// </summary>
        /// <param name="sourcePath">the path the file is located in</param>
        /// <returns>A hashes collection object</returns>
        internal static HashesCollection Load(String sourcePath)
        {
            BinaryFormatter formatter;
            HashesCollection col = null;
            StreamReader reader = null;
            try
            {
                formatter = new BinaryFormatter();
                // The binder is assigned before Deserialize so that type resolution for the stored
                // objects goes through CollectionsBinder.
                formatter.Binder = new CollectionsBinder();
                // A missing file makes StreamReader throw FileNotFoundException; only the entropy
                // overload returns an empty collection instead.
                reader = new StreamReader(Path.Combine( sourcePath,"HC.bdt"));
                // If the file holds some other root type, the cast throws InvalidCastException.
                col = (HashesCollection)formatter.Deserialize(reader.BaseStream);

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

        internal static HashesCollection Load(String sourcePath, RijndaelManaged symmKey)
        {
            BinaryFormatter formatter;
            HashesCollection col = null;
            StreamReader reader = null;
            CryptoStream cs = null;
            try
            {
                formatter = new BinaryFormatter();
                formatter.Binder = new CollectionsBinder();
                reader = new StreamReader(Path.Combine( sourcePath,"HC.bdt"));
                // Key and IV must match those used by the matching Save; a wrong key usually
                // surfaces as a CryptographicException on padding or as a serialization error.
                cs = new CryptoStream(reader.BaseStream, symmKey.CreateDecryptor(symmKey.Key, symmKey.IV), CryptoStreamMode.Read);
                col = (HashesCollection)formatter.Deserialize(cs);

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
        /// <returns>A Hashes Collection</returns>
        internal static HashesCollection Load(String pathOfData, byte[] entropy)
        {
            BinaryFormatter formatter;
            HashesCollection col = null;
            MemoryStream ms = null;
            FileStream fs = null;
            
            try
            {
                // A missing file is treated as a first run and yields an empty collection instead
                // of an error.
                if (File.Exists(Path.Combine( pathOfData, "HC.bdt")))
                {
                    formatter = new BinaryFormatter();
                    KeysProtector protector = new KeysProtector(Store.USE_USER_STORE);
                    fs = new FileStream(Path.Combine( pathOfData, "HC.bdt"), FileMode.OpenOrCreate , FileAccess.Read);

                    byte[] fileContents = new byte[fs.Length];
                    fs.Read(fileContents, 0, (int)fs.Length);
                    // The bytes read are exactly what the entropy Save wrote, so the file must be
                    // decrypted before it can be deserialized.
                    fileContents = protector.Decrypt(fileContents, entropy);
                    ms = new MemoryStream(fileContents);
                    col = (HashesCollection)formatter.Deserialize(ms);
                }
                else
                { col = new HashesCollection(); }

            }
            catch (Exception)
            {
                col = new HashesCollection();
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
