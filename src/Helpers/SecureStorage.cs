/*
 * Encrypts and decrypts strings with AES under a 256-bit key derived by PBKDF2 (SHA-256, 10000
 * iterations, fixed salt) from the machine name and user name. Encrypt emits Base64 of a fresh
 * random IV followed by the ciphertext, and Decrypt splits that layout apart. Text encrypted under
 * one machine-and-user pair therefore only decrypts under the same pair. IsEncrypted judges from
 * the text alone whether it already holds such output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talrovik.Helpers
{
    /// <summary>
    /// 安全存储辅助类 - 使用由机器名和用户名派生的AES密钥加密敏感数据
    /// </summary>
    public static class SecureStorage
    {
        /// <summary>
        /// Shared by every call; changing it changes the key and leaves previously stored text
        /// undecryptable.
        /// </summary>
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("115Life_SecureStorage_v1");

        /// <summary>
        /// 加密字符串数据
        /// </summary>
        public static string Encrypt(string plainText)
        {
            // Null and empty input give an empty string, matching what Decrypt returns for empty
            // input.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                // 使用机器特定的密钥派生
                var key = DeriveKeyFromMachine();

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // A new IV on each call makes two encryptions of the same text differ.
                    aes.GenerateIV();

                    using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                    using (var ms = new MemoryStream())
                    {
                        // 将IV写入流
                        ms.Write(aes.IV, 0, aes.IV.Length);

                        // The writer and crypto stream must be disposed before ms.ToArray(),
                        // because disposal writes the final padded block. Output is the 16-byte IV
                        // plus at least one 16-byte block.
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (var sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }

                        // 转换为Base64字符串
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("数据加密失败", ex);
            }
        }

        /// <summary>
        /// 解密字符串数据
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;

            try
            {
                var cipherBytes = Convert.FromBase64String(encryptedText);
                var key = DeriveKeyFromMachine();

                using (var aes = Aes.Create())
                {
                    aes.Key = key;

                    // 从密文中提取IV
                    var iv = new byte[aes.IV.Length];
                    // The first IV-length bytes (16 for AES) are the IV written by Encrypt, and
                    // the rest is ciphertext.
                    Array.Copy(cipherBytes, 0, iv, 0, iv.Length);
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    using (var ms = new MemoryStream(cipherBytes, iv.Length, cipherBytes.Length - iv.Length))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("数据格式错误,可能需要重新登录", ex);
            }
            catch (CryptographicException ex)
            {
                // A key from another machine or user lands here when padding validation fails.
                // Only this and the Base64 error are rewrapped, and other exceptions propagate as
                // thrown.
                throw new InvalidOperationException("无法解密数据,可能需要重新登录", ex);
            }
        }

        /// <summary>
        /// 检查字符串是否已加密(通过Base64解码及长度判断)
        /// </summary>
        public static bool IsEncrypted(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // 如果包含UID或CID,通常是明文
            if (text.Contains("UID=") || text.Contains("CID="))
                return false;

            // The threshold matches Encrypt's smallest output, a 16-byte IV plus one 16-byte
            // block, or 32 bytes. Any other Base64 text of that length also counts as encrypted.
            try
            {
                // 尝试作为Base64解码
                var bytes = Convert.FromBase64String(text);
                
                // 至少需要32字节
                return bytes.Length >= 32;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 从机器特定信息派生加密密钥
        /// 结合机器名和用户名确保密钥唯一性
        /// </summary>
        private static byte[] DeriveKeyFromMachine()
        {
            // 使用机器名和用户名作为密钥种子
            var machineId = $"{Environment.MachineName}_{Environment.UserName}";
            
            // 使用PBKDF2派生密钥
            using (var pbkdf2 = new Rfc2898DeriveBytes(
                machineId, 
                _salt, 
                10000, // 迭代次数
                HashAlgorithmName.SHA256))
            {
                // The same machine name, user name and salt yield the same key on every call,
                // which lets Decrypt reproduce Encrypt's key.
                return pbkdf2.GetBytes(32); // 32字节 = 256位密钥
            }
        }
    }
}
