/*
 * Wraps the native ec115 library in a static API for two codec families, EC115 and M115, plus
 * token generation and SHA1-based upload signatures. The static constructor makes sure
 * NativeLibraryResolver has run, then tries to start the EC115 engine; each public native method
 * retries its engine start if it is not yet up. Every native call follows the same pattern:
 * allocate an oversized managed buffer, pass its capacity by ref, and copy out only the length the
 * native side reports. M115 encode and decode share one cached key, so M115Decode only works after
 * M115Encode has created that key in the same process. Failures in the native paths come back as
 * null rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Talrovik.Services
{
    /// <summary>
    /// 115加密解密工具类 - 使用ec115.dll进行EC115/M115协议加密解密
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// Base library name used by every DllImport below; the static constructor initializes
        /// NativeLibraryResolver before any of these imports is first called.
        /// </summary>
        private const string LibraryName = "ec115";
        /// <summary>
        /// Set only after m115_edinit returns 0; while it is false, InitializeM115 calls the native
        /// start again.
        /// </summary>
        private static bool _m115Initialized = false;
        /// <summary>
        /// Cached 32-character lowercase hex key. It is null until the first GenerateM115Key call
        /// and does not change after that for the life of the process. M115Decode reads it directly
        /// and fails while it is null.
        /// </summary>
        private static string? _currentM115Key = null;
        /// <summary>
        /// Set only after ec115_init returns 0, so a failed start is retried by the next public
        /// EC115 call or by GetToken.
        /// </summary>
        private static bool _ec115Initialized = false;
        
        /// <summary>
        /// 线程锁
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Runs once before the class is first used. The resolver is set up first so it is in place
        /// when InitializeEC115 makes the first native call. The result of InitializeEC115 is
        /// ignored here; a failure just leaves _ec115Initialized false.
        /// </summary>
        static CryptoHelper()
        {
            // 确保原生库解析器已初始化
            if (!NativeLibraryResolver.IsInitialized)
            {
                NativeLibraryResolver.Initialize();
            }
            
            InitializeEC115();
        }

        // ec115.dll 原生方法声明
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_init();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m115_edinit();

        /// <summary>
        /// The callers treat outputLen as the buffer capacity going in and as the number of bytes
        /// written coming out; lengths here are unsigned, unlike the EC115 imports.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m115_encode(
            [MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] output, ref uint outputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] key1,
            [MarshalAs(UnmanagedType.LPArray)] byte[] key2);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m115_decode(
            [MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] output, ref uint outputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] keyIn,
            [MarshalAs(UnmanagedType.LPArray)] byte[] keyOut);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_encode(uint uid,
            [MarshalAs(UnmanagedType.LPArray)] byte[] input, int inputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] output, ref int outputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] token, ref int tokenLen);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_decode(
            [MarshalAs(UnmanagedType.LPArray)] byte[] input, int inputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] output, ref int outputLen);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_decode_len(
            [MarshalAs(UnmanagedType.LPArray)] byte[] input, int inputLen);

        /// <summary>
        /// Same native entry point that EC115TokenHelper declares. Strings go in as byte arrays
        /// with explicit lengths, and the token comes back in a buffer sized by the caller.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_get_token(uint uid, long timestamp, long fileSize,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sha1, int sha1Len,
            [MarshalAs(UnmanagedType.LPArray)] byte[] preId, int preIdLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] appVersion, int appVersionLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] tokenOut, ref int tokenLen);

        /// <summary>
        /// 初始化ec115加密引擎
        /// </summary>
        private static bool InitializeEC115()
        {
            // Fast path without the lock. The second check inside the lock stops two threads that
            // both saw false from each calling ec115_init.
            if (_ec115Initialized)
                return true;

            lock (_lockObject)
            {
                if (_ec115Initialized)
                    return true;

                // Exceptions from the native call, for example when the library cannot be loaded,
                // are swallowed and reported as false.
                try
                {
                    // Only a status of 0 counts as success. Any other code leaves the flag false,
                    // so a later call tries again.
                    if (ec115_init() == 0)
                    {
                        _ec115Initialized = true;
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    // 忽略初始化异常，避免应用无法启动
                    return false;
                }
            }
        }

        /// <summary>
        /// 初始化M115加密引擎
        /// </summary>
        private static bool InitializeM115()
        {
            // Uses the same double-checked pattern and the same lock object as InitializeEC115, so
            // the two engine starts never run at the same time.
            if (_m115Initialized)
                return true;

            lock (_lockObject)
            {
                if (_m115Initialized)
                    return true;

                try
                {
                    if (m115_edinit() == 0)
                    {
                        _m115Initialized = true;
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    // 忽略初始化异常，避免应用无法启动
                    return false;
                }
            }
        }

        /// <summary>
        /// 生成M115密钥
        /// </summary>
        private static string GenerateM115Key()
        {
            // 如果已经生成密钥，直接返回
            if (_currentM115Key != null)
                return _currentM115Key;

            // The lock is shared with both engine starts. The re-check inside it means that
            // concurrent first callers end up with one key, instead of each one hashing a
            // different second.
            lock (_lockObject)
            {
                // 双重检查，防止重复生成
                if (_currentM115Key != null)
                    return _currentM115Key;

                // 获取UTC时间戳（秒）
                int timestamp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                
                // 构建密钥字符串：!@###@#{timestamp}DFDR@#@#
                string keyString = $"!@###@#{timestamp}DFDR@#@#";
                
                // 计算MD5哈希
                using (MD5 md5 = MD5.Create())
                {
                    // MD5 yields 16 bytes, and each is written below as two lowercase hex digits.
                    // The key is therefore always 32 characters, which is the length M115Decode
                    // checks for. It is fixed by the second of the first call.
                    byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(keyString));
                    
                    // 转换为小写十六进制字符串（32字符）
                    var sb = new StringBuilder(32);
                    foreach (byte b in hashBytes)
                    {
                        sb.AppendFormat("{0:x2}", b);
                    }
                    
                    // Cached before it is returned, so every later M115Encode and M115Decode uses
                    // this same key.
                    _currentM115Key = sb.ToString();
                    return _currentM115Key;
                }
            }
        }

        /// <summary>
        /// EC115加密 - 使用ec115.dll的ec115_encode方法
        /// </summary>
        public static byte[]? EC115Encode(byte[] data, out string? token)
        {
            // Cleared first so that every early return leaves the out parameter null.
            token = null;
            if (data == null || data.Length == 0)
                return null;

            // Skips the locked start when the engine is already up. Otherwise it retries the start
            // and returns null if the start still fails.
            if (!_ec115Initialized && !InitializeEC115())
                return null;

            try
            {
                // 计算输出缓冲区大小
                int outputLen = Math.Max(data.Length * 10, 1024);
                // Capacity is ten times the input, with a floor of 1024. For example, 50 input
                // bytes give 1024 and 300 input bytes give 3000.
                byte[] outputBuffer = new byte[outputLen];
                // Passed by ref as the capacity; the native call replaces it with the number of
                // bytes it actually wrote.
                int actualOutputLen = outputLen;

                // Token缓冲区
                byte[] tokenBuffer = new byte[1024];
                // Same in/out convention as the output length: capacity goes in and the token byte
                // count comes out.
                int tokenLen = 1024;

                // 使用固定的UID
                uint uid = 115;

                // 调用原生方法加密
                int result = ec115_encode(uid, data, data.Length, outputBuffer, ref actualOutputLen, tokenBuffer, ref tokenLen);

                // Any non-zero status counts as failure. Whatever the buffers hold is discarded
                // and token stays null.
                if (result != 0)
                {
                    return null;
                }

                // 获取token（作为out参数）
                if (tokenLen > 0)
                {
                    // Only the reported tokenLen bytes are decoded, so the unused rest of the
                    // 1024-byte buffer does not become part of the token.
                    token = Encoding.UTF8.GetString(tokenBuffer, 0, tokenLen);
                }

                // 返回正确长度的加密数据
                byte[] encryptedData = new byte[actualOutputLen];
                // Trims the oversized buffer to the reported length. If that length is larger than
                // the buffer, Array.Copy throws and the catch below turns it into null.
                Array.Copy(outputBuffer, encryptedData, actualOutputLen);
                return encryptedData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// EC115解密 - 使用ec115.dll的ec115_decode方法
        /// </summary>
        public static byte[]? EC115Decode(byte[] encryptedData)
        {
            if (encryptedData == null || encryptedData.Length == 0)
                return null;

            if (!_ec115Initialized && !InitializeEC115())
                return null;

            try
            {
                // 先获取解密后需要的长度
                int outputLen = ec115_decode_len(encryptedData, encryptedData.Length);

                // A non-positive size from ec115_decode_len counts as input that cannot be
                // decoded, so ec115_decode is never called for it.
                if (outputLen <= 0)
                {
                    return null;
                }

                // 分配输出缓冲区
                int bufferSize = Math.Max(outputLen * 10, 1024);
                // The reported size is still multiplied by ten, with a 1024 floor. A reported 300
                // allocates 3000 bytes; a reported 20 allocates 1024.
                byte[] outputBuffer = new byte[bufferSize];
                int actualOutputLen = bufferSize;

                // 调用原生方法解密
                int result = ec115_decode(encryptedData, encryptedData.Length, outputBuffer, ref actualOutputLen);

                if (result != 0)
                {
                    return null;
                }

                // 返回正确长度的解密数据
                byte[] decryptedData = new byte[actualOutputLen];
                // Copies only the reported bytes. A reported length larger than the buffer throws
                // here and becomes null.
                Array.Copy(outputBuffer, decryptedData, actualOutputLen);
                return decryptedData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// M115加密 - 使用ec115.dll的m115_encode方法
        /// </summary>
        public static byte[]? M115Encode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;

            // There is no separate flag check here as in the EC115 paths; InitializeM115 does its
            // own fast check.
            if (!InitializeM115())
                return null;

            try
            {
                // 生成密钥（32字符的十六进制字符串的ASCII字节）
                string key = GenerateM115Key();
                // The key is passed as the ASCII bytes of the hex text, which is 32 bytes, not as
                // the 16 raw MD5 bytes.
                byte[] keyBytes = Encoding.ASCII.GetBytes(key);

                // 第二个密钥缓冲区，16字节
                byte[] key2 = new byte[16];

                // 计算输出缓冲区大小（使用data.Length * 10以确保足够空间）
                uint outputLen = (uint)(data.Length * 10);
                // Same sizing rule as EC115Encode, computed as uint: a 60-byte input gives 600,
                // which is raised to the 1024 floor.
                if (outputLen < 1024) outputLen = 1024;
                byte[] outputBuffer = new byte[outputLen];
                uint actualOutputLen = outputLen;

                // 调用加密方法
                int result = m115_encode(data, (uint)data.Length, outputBuffer, ref actualOutputLen, keyBytes, key2);

                // key2 is a fresh zero-filled 16-byte array on each call, and its contents after
                // the call are never read.
                if (result != 0)
                {
                    return null;
                }

                // 返回正确长度的加密数据
                byte[] encryptedData = new byte[actualOutputLen];
                // Cast back to int for Array.Copy. As with EC115, a reported length larger than
                // the buffer throws and becomes null.
                Array.Copy(outputBuffer, encryptedData, (int)actualOutputLen);
                return encryptedData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// M115解密 - 使用ec115.dll的m115_decode方法
        /// </summary>
        public static byte[]? M115Decode(byte[] encodedData)
        {
            if (encodedData == null || encodedData.Length == 0)
                return null;

            // The engine must be up and the key must already exist. Decode never creates the key
            // itself, so calling it before any M115Encode in this process returns null.
            if (!InitializeM115())
                return null;

            // M115解密需要确保密钥与加密时一致
            if (_currentM115Key == null || _currentM115Key.Length != 32)
                return null;

            try
            {
                // 密钥为32字符的十六进制字符串的ASCII字节
                byte[] keyBytes = Encoding.ASCII.GetBytes(_currentM115Key);

                // 第二个密钥缓冲区，16字节
                byte[] key2 = new byte[16];

                // 计算输出缓冲区大小（使用data.Length * 10以确保足够空间）
                uint outputLen = (uint)(encodedData.Length * 10);
                // Capacity is ten times the encoded input with a 1024 floor, the same as in
                // M115Encode.
                if (outputLen < 1024) outputLen = 1024;
                byte[] outputBuffer = new byte[outputLen];
                uint actualOutputLen = outputLen;

                // 调用解密方法
                int result = m115_decode(encodedData, (uint)encodedData.Length, outputBuffer, ref actualOutputLen, keyBytes, key2);

                // key2 is again a fresh zero-filled array, and whatever the native side writes
                // into it is discarded.
                if (result != 0)
                {
                    return null;
                }

                // 返回正确长度的解密数据
                byte[] decryptedData = new byte[actualOutputLen];
                Array.Copy(outputBuffer, decryptedData, (int)actualOutputLen);
                return decryptedData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 计算SHA1哈希值
        /// </summary>
        public static string SHA1Hash(string input)
        {
            // Null or empty input returns an empty string rather than the hash of empty text.
            // Callers therefore get either "" or 40 hex characters.
            if (string.IsNullOrEmpty(input)) return string.Empty;

            using (var sha1 = SHA1.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                // BitConverter renders the 20 hash bytes as uppercase pairs joined by dashes, such
                // as "AB-0C-..."; the dashes are removed and the text is lowercased to give 40 hex
                // characters.
                byte[] hashBytes = sha1.ComputeHash(inputBytes);

                // 转换为小写十六进制字符串
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 生成上传签名
        /// </summary>
        public static string GenerateUploadSignature(string userId, string userKey, string fileHash, string target)
        {
            // A null key becomes empty and surrounding whitespace is dropped, so a key with stray
            // spaces hashes the same as the trimmed key.
            userKey = userKey?.Trim() ?? "";

            // 第一步：生成内部签名（userId + fileHash + target + "0"）
            string innerData = userId + fileHash + "" + "" + target + "0";
            // The empty-string terms add nothing, so the inner input is userId, fileHash, target
            // and "0" joined with no separator. With userId "7", fileHash "abc" and target "t" it
            // is "7abct0". Null parts concatenate as empty. The text always ends in "0", so it is
            // never empty and the inner hash is always 40 characters.
            string innerSignature = SHA1Hash(innerData);

            // 第二步：生成最终签名（userKey + innerSignature + "000000"）
            string finalData = userKey + innerSignature + "000000";
            // The outer input is the trimmed key, the 40-character inner hash and six zeros. It is
            // never empty, so the result is always a 40-character lowercase SHA1 hex string.
            return SHA1Hash(finalData);
        }

        /// <summary>
        /// 生成令牌 - 使用ec115.dll的ec115_get_token方法
        /// </summary>
        public static string? GetToken(string userId, int timestamp, long fileSize, string fileSha1, string filePreSha = "", string appVersion = "32.2.6")
        {
            // Uses the engine state owned by this class, which is separate from EC115TokenHelper's
            // own start flags.
            if (!_ec115Initialized && !InitializeEC115())
                return null;

            try
            {
                // 转换参数
                uint uid = uint.Parse(userId);
                // uint.Parse on the line above throws for a null, non-numeric or out-of-range
                // userId, and the catch below turns that into null. The int timestamp is widened
                // to long to match the native signature.
                long tm = timestamp;
                byte[] sha1Bytes = Encoding.UTF8.GetBytes(fileSha1);
                // A null or empty filePreSha is sent as a zero-length array with length 0.
                byte[] preShaBytes = string.IsNullOrEmpty(filePreSha) ? new byte[0] : Encoding.UTF8.GetBytes(filePreSha);
                byte[] appVersionBytes = Encoding.UTF8.GetBytes(appVersion);
                
                // 分配输出缓冲区
                byte[] tokenBuffer = new byte[10240];
                // 10240 bytes of capacity go in, and the token byte count comes out.
                int tokenLen = 10240;
                
                // 调用原生方法生成令牌
                int result = ec115_get_token(uid, tm, fileSize, 
                    sha1Bytes, sha1Bytes.Length,
                    preShaBytes, preShaBytes.Length,
                    appVersionBytes, appVersionBytes.Length,
                    tokenBuffer, ref tokenLen);
                
                // Needs both a zero status and a non-empty token; a successful call that writes
                // nothing still returns null.
                if (result == 0 && tokenLen > 0)
                {
                    return Encoding.UTF8.GetString(tokenBuffer, 0, tokenLen);
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
