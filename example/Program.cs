/*
 * Demonstrates the library from the command line. It adds a password-derived key, a Rijndael key
 * and an RSA key to one handler's key collection. It round-trips every text argument through each
 * key, prints a SHA256 digest and stores a hash record per text. It then saves both collections
 * with the handler's entropy and loads them back through a second handler built with the same
 * entropy. The exit code is 2 for too few arguments, 1 for an ApplicationException and 0 on
 * success.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CyreZo.Example
{
    /// <summary>
    /// Shows the library at work: keys, round trips, hashes and protected collections
    /// </summary>
    public class Program
    {
        //Example.exe folder password text...
        public static int Main(string[] args)
        {
            // A folder, a password and at least one text are needed, so fewer than three arguments
            // stop here.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example.exe <folder> <password> <text>...");
                return 2;
            }
            // Both handlers take these same bytes; the tests show that loading saved collections
            // with other entropy throws CryptographicException.
            byte[] entropy = Encoding.UTF8.GetBytes("Example entropy");
            KeysHandler handler = new KeysHandler(entropy);
            try
            {
                // The vector string is 16 characters; the tests show that an 8-character vector,
                // or these 16 characters under Unicode encoding, is refused with
                // ApplicationException.
                handler.Keys.Add("password", handler.CreatePwdDerivedKey(HashAlgorithms.SHA256, Encoding.UTF8, args[1], "Example IV 16 ch", "Example salt", 2, SizeOfKey.TwoFiftySix));
                handler.Keys.Add("rijndael", handler.CreateSymmKey(KeyAlgorithms.Rijndael, SizeOfKey.TwoFiftySix));
                handler.Keys.Add("rsa", handler.CreateAsymmKey(KeyAlgorithms.RSA, "Example", SizeOfKey.OneThousandTwentyFour));

                // Texts start at the third argument, and hash names count from 1, so args[2] is
                // stored as "text 1".
                for (int i = 2; i < args.Length; i++)
                {
                    Console.WriteLine("Text: " + args[i]);
                    foreach (string name in new string[] { "password", "rijndael", "rsa" })
                    {
                        string cipher = handler.Encrypt(handler.Keys[name], args[i], Encoding.UTF8);
                        // Each cipher is decrypted with the same named key, so every printed line
                        // shows text, cipher and recovered text together.
                        Console.WriteLine("  {0}: {1} -> {2}", name, cipher, handler.Decrypt(handler.Keys[name], cipher, Encoding.UTF8));
                    }
                    // The byte overload returns the bare digest, printed as uppercase hex without
                    // hyphens; the string overload returns a record that goes into Hashes.
                    byte[] hash = handler.CreateHash(Encoding.UTF8.GetBytes(args[i]), HashAlgorithms.SHA256);
                    Console.WriteLine("  SHA256: " + BitConverter.ToString(hash).Replace("-", ""));
                    handler.Hashes.Add("text " + (i - 1), handler.CreateHash(args[i], HashEncoding.UTF8, HashAlgorithms.SHA256, null));
                }

                Directory.CreateDirectory(args[0]);
                handler.SaveLocalEncryptedCollections(args[0], handler.Keys, handler.Hashes);
                KeysHandler loaded = new KeysHandler(entropy);
                KeysCollection keys = null;
                HashesCollection hashes = null;
                // The loaded collections come back through the ref arguments and are then attached
                // to the second handler.
                loaded.LoadLocalEncryptedCollections(args[0], ref keys, ref hashes);
                loaded.Keys = keys;
                loaded.Hashes = hashes;
                // The collection names are enumerated as plain objects, hence the cast to string
                // before joining.
                Console.WriteLine("Keys loaded back: " + string.Join(", ", loaded.Keys.Keys.Cast<string>()));
                Console.WriteLine("Hashes loaded back: " + string.Join(", ", loaded.Hashes.Keys.Cast<string>()));
            }
            catch (ApplicationException e)
            {
                // Only ApplicationException, which the tests show for bad passwords, vectors, hash
                // algorithms and key sizes, ends with code 1; other exceptions such as
                // CryptographicException are not caught.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
