/*
 * Cryptographic helpers. They provide HMAC signing, RC5 encryption and decryption, and RC4
 * decryption, and every call reads its key from settings. ExpandKey builds the RC5 subkey table.
 * EncryptData and DecryptData use that table and mirror each other round by round.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Common.Constants;
using Framework.Manager;

namespace SOLRANEX.Security
{
    public static class SecureHash
    {
        /// <summary>HMAC-SHA256 of the data with the hex-decoded key, as upper-case hex.</summary>
        public static string GenerateSecureHash(string data, string hexKey)
        {
            // A key of odd length or with non-hex characters makes FromHexString throw a
            // FormatException. The result is always 64 hex characters.
            return Convert.ToHexString(HMACSHA256.HashData(Convert.FromHexString(hexKey), Encoding.UTF8.GetBytes(data)));
        }
    }

    /// <summary>RC5-32/12/16 in ECB mode with PKCS7 padding; the key is the hex setting RC5Key; cipher text is base64.</summary>
    public static class RC5DataEncryption
    {
        private const int Rounds = 12;

        public static string EncryptData(string data)
        {
            byte[] plain = Encoding.UTF8.GetBytes(data);
            // The padding is always 1 to 8 bytes. 13 bytes get three bytes of value 3, making 16.
            // 16 bytes get a full extra block of eights, so decryption can always read the pad
            // length from the last byte.
            int padding = 8 - plain.Length % 8;
            byte[] buffer = new byte[plain.Length + padding];
            plain.CopyTo(buffer, 0);
            buffer.AsSpan(plain.Length).Fill((byte)padding);
            uint[] s = ExpandKey();
            for (int i = 0; i < buffer.Length; i += 8)
            {
                // Each 8-byte block is split into two 32-bit words in the machine's byte order,
                // and each word is pre-whitened with s[0] or s[1].
                uint a = BitConverter.ToUInt32(buffer, i) + s[0], b = BitConverter.ToUInt32(buffer, i + 4) + s[1];
                for (int r = 1; r <= Rounds; r++)
                {
                    // The rotation amount depends on the data, taken from the low 5 bits of the
                    // other word. Round r uses subkeys 2r and 2r+1, so 12 rounds need 26 subkeys
                    // in total.
                    a = uint.RotateLeft(a ^ b, (int)(b & 31)) + s[2 * r];
                    b = uint.RotateLeft(b ^ a, (int)(a & 31)) + s[2 * r + 1];
                }
                BitConverter.TryWriteBytes(buffer.AsSpan(i), a);
                BitConverter.TryWriteBytes(buffer.AsSpan(i + 4), b);
            }
            return Convert.ToBase64String(buffer);
        }

        public static string DecryptData(string data)
        {
            byte[] buffer = Convert.FromBase64String(data);
            uint[] s = ExpandKey();
            for (int i = 0; i < buffer.Length; i += 8)
            {
                uint a = BitConverter.ToUInt32(buffer, i), b = BitConverter.ToUInt32(buffer, i + 4);
                for (int r = Rounds; r >= 1; r--)
                {
                    // The exact inverse of the encryption round. It runs the rounds backwards and
                    // undoes b before a: subtract the subkey, rotate right, then XOR.
                    b = uint.RotateRight(b - s[2 * r + 1], (int)(a & 31)) ^ a;
                    a = uint.RotateRight(a - s[2 * r], (int)(b & 31)) ^ b;
                }
                BitConverter.TryWriteBytes(buffer.AsSpan(i), a - s[0]);
                BitConverter.TryWriteBytes(buffer.AsSpan(i + 4), b - s[1]);
            }
            // The last byte gives the pad length, which is cut off before the bytes are decoded as
            // UTF-8.
            return Encoding.UTF8.GetString(buffer, 0, buffer.Length - buffer[^1]);
        }

        private static uint[] ExpandKey()
        {
            byte[] key = Convert.FromHexString(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.RC5Key));
            // The key length must be a multiple of 4, or BlockCopy overruns l and throws. A
            // 16-byte key gives four words.
            uint[] l = new uint[key.Length / 4];
            Buffer.BlockCopy(key, 0, l, 0, key.Length);
            uint[] s = new uint[2 * Rounds + 2];
            // The table is seeded with the RC5 magic constants P32 and Q32, adding Q32 for each
            // following entry.
            s[0] = 0xB7E15163;
            for (int i = 1; i < s.Length; i++)
            {
                s[i] = s[i - 1] + 0x9E3779B9;
            }
            uint a = 0, b = 0;
            // The key is mixed in 3 × max(26, key words) steps, which is 78 steps for a 16-byte
            // key. The two indexes wrap around separately.
            for (int k = 0, i = 0, j = 0; k < 3 * Math.Max(s.Length, l.Length); k++, i = (i + 1) % s.Length, j = (j + 1) % l.Length)
            {
                a = s[i] = uint.RotateLeft(s[i] + a + b, 3);
                b = l[j] = uint.RotateLeft(l[j] + a + b, (int)((a + b) & 31));
            }
            return s;
        }
    }

    /// <summary>RC4 with the text setting RC4Key as key; cipher text is hex.</summary>
    public static class RC4DataEncryption
    {
        public static string DecryptData(string data)
        {
            // The key is the setting's UTF-8 bytes, not hex. RC4 is symmetric, so this same
            // keystream would also encrypt.
            byte[] key = Encoding.UTF8.GetBytes(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.RC4Key));
            byte[] buffer = Convert.FromHexString(data);
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                s[i] = (byte)i;
            }
            for (int i = 0, j = 0; i < 256; i++)
            {
                // Key scheduling: the key bytes are cycled to shuffle the 256-byte permutation.
                j = (j + s[i] + key[i % key.Length]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
            }
            // Keystream generation starts at i = j = 0 and drops no initial bytes. Each data byte
            // is XORed with one keystream byte.
            for (int n = 0, i = 0, j = 0; n < buffer.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                (s[i], s[j]) = (s[j], s[i]);
                buffer[n] ^= s[(s[i] + s[j]) & 255];
            }
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
