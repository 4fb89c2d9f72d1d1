/*
 * Checks KeysHandler and KeyProperties through xUnit, which makes a new instance of the class for
 * each test. Every instance therefore gets a fresh handler and an empty temporary folder, which
 * the constructor creates and Dispose removes. Helpers build a fixed password key and a 512-bit
 * RSA key and format digests as hex. The tests cover ciphers for each key kind, refused input,
 * known digests, serialization into an encrypted file, and saving and loading collections three
 * ways: plain, protected with entropy, and under an RSA key pair.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CyreZo.Tests
{
    /// <summary>
    /// Tests of KeysHandler and KeyProperties: keys, ciphers, hashes and collections, and the rules they rest on
    /// </summary>
    public class KeysHandlerTests : IDisposable
    {
        /// <summary>
        /// Loading protected collections needs the entropy they were saved with, so every handler
        /// that reloads them is built from these bytes.
        /// </summary>
        private static readonly byte[] entropy = Encoding.ASCII.GetBytes("test entropy");
        private readonly KeysHandler handler = new KeysHandler(entropy);
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance works in a
        /// folder of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "SecurityTests" + Guid.NewGuid().ToString("N"));

        public KeysHandlerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes every file a test saved into the folder.
            Directory.Delete(folder, true);
        }

        private KeyProperties pwdKey(string password)
        {
            // Vector, salt and iteration count are fixed, so two calls with the same password give
            // keys that decrypt each other's ciphers.
            return handler.CreatePwdDerivedKey(HashAlgorithms.SHA256, Encoding.UTF8, password, "0123456789abcdef", "salt", 2, SizeOfKey.TwoFiftySix);
        }

        private KeyProperties rsaKey()
        {
            // 512 bits is accepted here, while the RSA test shows that 128 bits is refused.
            return handler.CreateAsymmKey(KeyAlgorithms.RSA, "SecurityTests", SizeOfKey.FiveHundredTwelve);
        }

        private static string hex(byte[] bytes)
        {
            // BitConverter gives text such as "BA-78-16"; dropping the hyphens and lowering the
            // case gives "ba7816", the form of the expected digests.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void PwdDerivedKeyEncryptsAndDecryptsText()
        {
            KeyProperties key = pwdKey("secret");
            string cipher = handler.Encrypt(key, "Hello, world", Encoding.UTF8);

            Assert.NotEqual("Hello, world", cipher);
            // A second key derived from the same password, not the same object, must decrypt the
            // cipher.
            Assert.Equal("Hello, world", handler.Decrypt(pwdKey("secret"), cipher, Encoding.UTF8));
            // SizeOfKey.TwoFiftySix is 256 bits, so 256 / 8 = 32 key bytes.
            Assert.Equal(32, key.EncryptionKey.Length);
        }

        [Fact]
        public void PwdDerivedKeyRefusesEmptyPasswordWrongVectorAndNoHash()
        {
            // The four refused inputs are an empty password, Unicode encoding of a 16-character
            // vector, an 8-character ASCII vector and HashAlgorithms.None.
            Assert.Equal("Invalid password length.", Assert.Throws<ApplicationException>(() => pwdKey("")).Message);
            Assert.Throws<ApplicationException>(() => handler.CreatePwdDerivedKey(HashAlgorithms.SHA1, Encoding.Unicode, "pwd", "0123456789abcdef", "salt", 2, SizeOfKey.OneTwentyEight));
            Assert.Throws<ApplicationException>(() => handler.CreatePwdDerivedKey(HashAlgorithms.SHA1, Encoding.ASCII, "pwd", "01234567", "salt", 2, SizeOfKey.OneTwentyEight));
            Assert.Equal("Invalid hash algorithm.", Assert.Throws<ApplicationException>(() => handler.CreatePwdDerivedKey(HashAlgorithms.None, Encoding.ASCII, "pwd", "0123456789abcdef", "salt", 2, SizeOfKey.OneTwentyEight)).Message);
        }

        [Theory]
        [InlineData(KeyAlgorithms.DES, SizeOfKey.SixtyFour)]
        [InlineData(KeyAlgorithms.RC2, SizeOfKey.Fourty)]
        [InlineData(KeyAlgorithms.Rijndael, SizeOfKey.OneNinetyTwo)]
        [InlineData(KeyAlgorithms.TripleDES, SizeOfKey.OneTwentyEight)]
        public void SymmKeyEncryptsAndDecryptsBytes(KeyAlgorithms algorithm, SizeOfKey size)
        {
            KeyProperties key = handler.CreateSymmKey(algorithm, size);
            // The text is 17 bytes, a multiple of neither 8 nor 16, so the round trip also covers
            // input that does not fill whole blocks.
            byte[] plain = Encoding.ASCII.GetBytes("seventeen bytes!!");
            byte[] cipher = handler.Encrypt(key, plain);

            // Key bytes are the size in bits divided by 8, for example 5 bytes for RC2 at 40 bits
            // and 8 bytes for DES at 64 bits.
            Assert.Equal((int)size / 8, key.EncryptionKey.Length);
            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, handler.Decrypt(key, cipher));
        }

        [Fact]
        public void SymmKeyRefusesSizeTheAlgorithmDoesNotTake()
        {
            // DES does not take 128 bits, and CreateSymmKey does not accept the asymmetric RSA
            // algorithm at all.
            Assert.Throws<ApplicationException>(() => handler.CreateSymmKey(KeyAlgorithms.DES, SizeOfKey.OneTwentyEight));
            Assert.Throws<ApplicationException>(() => handler.CreateSymmKey(KeyAlgorithms.RSA, SizeOfKey.OneTwentyEight));
        }

        [Fact]
        public void RsaKeyEncryptsAndDecryptsAndRefusesSmallSize()
        {
            KeyProperties key = rsaKey();
            byte[] plain = Encoding.ASCII.GetBytes("short secret");
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            // Reserved holds the key pair as RSA XML, which is loaded here only to check the
            // requested size.
            rsa.FromXmlString((string)key.Reserved);

            Assert.Equal(512, rsa.KeySize);

            Assert.Equal(plain, handler.Decrypt(key, handler.Encrypt(key, plain)));
            Assert.Throws<ApplicationException>(() => handler.CreateAsymmKey(KeyAlgorithms.RSA, "SecurityTests", SizeOfKey.OneTwentyEight));
        }

        [Fact]
        public void HashesGiveKnownDigests()
        {
            HashProperties hash = handler.CreateHash("abc", HashEncoding.UTF8, HashAlgorithms.SHA256, null);

            // The expected values are the standard SHA-256 and MD5 digests of "abc".
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hex(hash.HashValue));
            Assert.Equal(HashAlgorithms.SHA256, hash.HashAlgorithm);
            Assert.Equal(HashEncoding.UTF8, hash.SourceValueEncoding);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hex(handler.CreateHash(Encoding.ASCII.GetBytes("abc"), HashAlgorithms.MD5)));
        }

        [Fact]
        public void SerializedObjectComesBackFromEncryptedFile()
        {
            KeyProperties key = handler.CreateSymmKey(KeyAlgorithms.Rijndael, SizeOfKey.TwoFiftySix);
            string path = Path.Combine(folder, "object.bin");
            handler.Serialize(key, new[] { "one", "two" }, path);

            // The plain string "one" must not appear anywhere in the file text.
            Assert.DoesNotContain("one", File.ReadAllText(path));
            Assert.Equal(new[] { "one", "two" }, (string[])handler.Deserialize(key, path));
        }

        private void fillCollections()
        {
            handler.Keys.Add("des", handler.CreateSymmKey(KeyAlgorithms.DES, SizeOfKey.SixtyFour));
            handler.Hashes.Add("abc", handler.CreateHash("abc", HashEncoding.ASCII, HashAlgorithms.SHA1, null));
        }

        private void assertCollectionsCameBack(KeysCollection keys, HashesCollection hashes)
        {
            Assert.Equal(handler.Keys["des"].EncryptionKey, keys["des"].EncryptionKey);
            Assert.Equal(KeyAlgorithms.DES, keys["des"].KeyAlgorithm);
            Assert.Equal(handler.Hashes["abc"].HashValue, hashes["abc"].HashValue);
        }

        [Fact]
        public void PlainCollectionsSaveAndLoad()
        {
            fillCollections();
            handler.SaveLocalCollections(folder, handler.Keys, handler.Hashes);
            KeysCollection keys = null;
            HashesCollection hashes = null;
            new KeysHandler(entropy).LoadLocalCollections(folder, ref keys, ref hashes);

            assertCollectionsCameBack(keys, hashes);
            // Overwriting HC.bdt with a serialized ArrayList, a type no collection holds, makes
            // loading throw SerializationException.
            using (FileStream file = File.Create(Path.Combine(folder, "HC.bdt")))
                new BinaryFormatter().Serialize(file, new ArrayList());
            Assert.Throws<SerializationException>(() => handler.LoadLocalCollections(folder, ref keys, ref hashes));
        }

        [Fact]
        public void ProtectedCollectionsLoadOnlyWithTheirEntropy()
        {
            fillCollections();
            handler.SaveLocalEncryptedCollections(folder, handler.Keys, handler.Hashes);
            KeysCollection keys = null;
            HashesCollection hashes = null;

            // The key name must not appear in KC.bdt as plain text.
            Assert.DoesNotContain("des", File.ReadAllText(Path.Combine(folder, "KC.bdt")));
            new KeysHandler(entropy).LoadLocalEncryptedCollections(folder, ref keys, ref hashes);
            assertCollectionsCameBack(keys, hashes);
            // The same files loaded with other entropy throw CryptographicException.
            Assert.Throws<CryptographicException>(() => new KeysHandler(Encoding.ASCII.GetBytes("other")).LoadLocalEncryptedCollections(folder, ref keys, ref hashes));
        }

        [Fact]
        public void ProtectedCollectionsAreEmptyWhereNoFilesAre()
        {
            KeysCollection keys = null;
            HashesCollection hashes = null;
            // Where no files exist, loading gives empty collections rather than null ones.
            handler.LoadLocalEncryptedCollections(folder, ref keys, ref hashes);

            Assert.Empty(keys);
            Assert.Empty(hashes);
        }

        [Fact]
        public void RemoteCollectionsLoadWithThePrivateKey()
        {
            KeyProperties pair = rsaKey();
            // A key file saved with false holds only the public part; that public key encrypts the
            // saved collections, and the full pair is needed to load them.
            KeyProperties.SaveRSAKeys(pair, folder, false);
            fillCollections();
            handler.SaveRemoteCollections(handler.Keys, handler.Hashes, folder, KeyProperties.LoadRSAKeys(folder, false));
            KeysCollection keys = null;
            HashesCollection hashes = null;
            new KeysHandler(entropy).LoadRemoteCollections(ref keys, ref hashes, folder, pair);

            assertCollectionsCameBack(keys, hashes);
        }

        [Fact]
        public void RsaKeyFileWithoutPrivatePartEncryptsButCannotDecrypt()
        {
            KeyProperties pair = rsaKey();
            KeyProperties.SaveRSAKeys(pair, folder, true);
            // A key file saved and loaded with true also keeps the private part, so it decrypts
            // what the original pair encrypted.
            KeyProperties loaded = KeyProperties.LoadRSAKeys(folder, true);
            byte[] plain = Encoding.ASCII.GetBytes("short secret");
            Assert.Equal(plain, handler.Decrypt(loaded, handler.Encrypt(pair, plain)));

            KeyProperties.SaveRSAKeys(pair, folder, false);
            KeyProperties publicOnly = KeyProperties.LoadRSAKeys(folder, false);
            byte[] cipher = handler.Encrypt(publicOnly, plain);
            Assert.Equal(plain, handler.Decrypt(pair, cipher));
            // The public-only key still encrypts, but decrypting with it throws
            // CryptographicException, while the full pair decrypts its cipher.
            Assert.Throws<CryptographicException>(() => handler.Decrypt(publicOnly, cipher));
        }
    }
}
