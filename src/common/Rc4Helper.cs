/*
 * Encrypts text for the API by Base64-encoding its UTF-8 bytes, running RC4 over that Base64 text
 * with AppConfig.rc4_key, and Base64-encoding the result. Decrypt undoes these steps in reverse.
 * Each call builds a fresh key schedule, so every message starts the keystream from its beginning.
 */
using System;
using System.Text;

namespace RalviTia.common
{
    public class Rc4Helper
    {
        private static byte[] get_sbox(string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] S = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                S[i] = (byte)i;
            }

            int j = 0;
            for (int i = 0; i < 256; i++)
            {
                // RC4 key scheduling repeats the key bytes cyclically, so a 5-byte key uses byte i
                // % 5 at step i.
                j = (j + S[i] + keyBytes[i % keyBytes.Length]) % 256;
                byte temp = S[i];
                S[i] = S[j];
                S[j] = temp;
            }
            return S;
        }

        private static byte[] ToRc4Bytes(byte[] data, string key)
        {
            byte[] result = new byte[data.Length];
            int i = 0, j = 0;
            byte[] S = get_sbox(key);

            for (int n = 0; n < data.Length; n++)
            {
                i = (i + 1) % 256;
                j = (j + S[i]) % 256;
                byte temp = S[i];
                S[i] = S[j];
                S[j] = temp;
                int t = (S[i] + S[j]) % 256;
                // XOR with the keystream makes this function serve both encryption and decryption.
                result[n] = (byte)(data[n] ^ S[t]);
            }

            return result;
        }

        public static string Encrypt(string data)
        {
            string encryptData = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
            // The intermediate Base64 text is ASCII, so its UTF-8 form is one byte per character.
            encryptData = Convert.ToBase64String(ToRc4Bytes(Encoding.UTF8.GetBytes(encryptData), AppConfig.rc4_key));
            return encryptData;
        }

        public static string Decrypt(string data)
        {
            byte[] decryptedResult = ToRc4Bytes(Convert.FromBase64String(data), AppConfig.rc4_key);
            // 将Base64编码的字节数组解码为字符串
            byte[] bytes = Convert.FromBase64String(Encoding.UTF8.GetString(decryptedResult));
            return Encoding.UTF8.GetString(bytes);
        }

    }
}
