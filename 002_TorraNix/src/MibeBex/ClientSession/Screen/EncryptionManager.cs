/*
 * Encrypts and decrypts datagram payloads with AES-GCM under one shared key, using BouncyCastle.
 * Encrypt draws a fresh 12-byte nonce on each call and frames the result as a 4-byte big-endian
 * nonce length, then the nonce, then the ciphertext with its 16-byte tag. Decrypt reads that frame
 * back. Both methods return null instead of throwing, and updateSecret changes the key that later
 * calls of either method use.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Linq;
using System.Text;

namespace TorraNix.MibeBex.ClientSession.Screen
{
    public class EncryptionManager
    {
        /// <summary>
        /// Holds a SecureRandom, so nonces come from a cryptographic generator.
        /// </summary>
        Random rng;

        private byte[] Key;
        public bool keyUpdated;

        /// <summary>
        /// Each direction has its own cipher object, and each call re-initialises it with the
        /// current key and a nonce.
        /// </summary>
        GcmBlockCipher encrypt;
        GcmBlockCipher decrypt;

        public EncryptionManager(byte[] Key)
        {
            rng = new SecureRandom();
            encrypt = new GcmBlockCipher(new AesEngine());
            decrypt = new GcmBlockCipher(new AesEngine());
            this.Key = Key;
        }

        public void updateSecret(byte[] Key)
        {
            // Compares array references, not contents, so a new array holding the same bytes still
            // sets keyUpdated.
            if (this.Key != Key)
            {
                keyUpdated = true;
            }
            this.Key = Key;
        }

        public byte[] Encrypt(byte[] plaintext)
        {
            try
            {
                byte[] nonce = new byte[12];
                rng.NextBytes(nonce);
                // The MAC size of 128 bits means the output carries a 16-byte tag.
                encrypt.Init(true, new AeadParameters(new KeyParameter(Key), 128, nonce));
                // When encrypting, this is the plaintext length plus the 16-byte tag, so 10 bytes
                // in gives 26 bytes out.
                byte[] ciphertext = new byte[encrypt.GetOutputSize(plaintext.Length)];

                int read = encrypt.ProcessBytes(plaintext, 0, plaintext.Length, ciphertext, 0);
                encrypt.DoFinal(ciphertext, read);
                byte[] data = new byte[ciphertext.Length + 16];

                // On a little-endian host GetBytes(12) is 0C 00 00 00, and reversing it gives the
                // big-endian prefix 00 00 00 0C. A 10-byte plaintext therefore yields 4 + 12 + 26
                // = 42 bytes.
                Buffer.BlockCopy(System.BitConverter.GetBytes(12).Reverse().ToArray(), 0, data, 0, 4);
                Buffer.BlockCopy(nonce, 0, data, 4, 12);
                Buffer.BlockCopy(ciphertext, 0, data, 16, ciphertext.Length);

                return data;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to encrypt\n");
                Console.WriteLine(e.ToString()+ "\n");
                return null;
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            try
            {
                Span<byte> dataSpan = new Span<byte>(data);
                int nonceSize = Extensions.GetJavaInt(dataSpan);

                // Only the 12-byte nonce layout that Encrypt writes is accepted.
                if (nonceSize != 12)
                {
                    System.Console.WriteLine("decrypt bad nonce size: " + nonceSize);
                    return null;
                }

                Span<byte> nonce = dataSpan.Slice(4, 12);
                // If the data is shorter than 16 bytes, Slice throws and the catch turns that into
                // null.
                Span<byte> ciphertextSpan = dataSpan.Slice(16);

                decrypt.Init(false, new AeadParameters(new KeyParameter(Key), 128, nonce.ToArray()));
                // When decrypting, this is the ciphertext length minus the 16-byte tag, so 26
                // bytes give a 10-byte plaintext.
                byte[] plaintext = new byte[decrypt.GetOutputSize(ciphertextSpan.Length)];

                int read_dec = decrypt.ProcessBytes(ciphertextSpan.ToArray(), 0, ciphertextSpan.Length, plaintext, 0);
                // DoFinal checks the GCM tag and throws on a wrong key or altered bytes, so such
                // data returns null instead of plaintext.
                decrypt.DoFinal(plaintext, read_dec);

                return plaintext;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to decrypt\n");
                Console.WriteLine(e.ToString() + "\n");
                return null;
            }
        }
    }
}
