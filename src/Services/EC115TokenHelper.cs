/*
 * Generates upload tokens through the native ec115 library, separately from CryptoHelper and with
 * its own start state. The static constructor prepares NativeLibraryResolver. Initialize starts
 * the engine once and caches the outcome. GetToken calls Initialize on first use and returns null
 * if that start failed. Strings are passed as UTF-8 byte arrays with explicit lengths, and the
 * token is read back from a fixed-capacity buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrovik.Services
{
    /// <summary>
    /// EC115令牌生成器
    /// </summary>
    public static class EC115TokenHelper
    {
        /// <summary>
        /// Records that an attempt was made, whether or not it succeeded; once it is true,
        /// Initialize never calls ec115_init again.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Cached outcome of that single attempt; a failed start stays failed for the life of the
        /// process.
        /// </summary>
        private static bool _initSuccess = false;
        private const string LibraryName = "ec115";

        // 原生方法声明
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_init();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ec115_get_token(
            uint uid,
            long timestamp,
            long fileSize,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sha1,
            int sha1Len,
            [MarshalAs(UnmanagedType.LPArray)] byte[] preSha,
            int preShaLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] appVersion,
            int appVerLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] token,
            ref int tokenLen);

        /// <summary>
        /// Runs once before first use so the resolver is ready before any native call. Unlike
        /// CryptoHelper, it does not start the engine here.
        /// </summary>
        static EC115TokenHelper()
        {
            // 确保原生库解析器已初始化
            if (!NativeLibraryResolver.IsInitialized)
            {
                NativeLibraryResolver.Initialize();
            }
        }

        /// <summary>
        /// 初始化ec115加密模块
        /// </summary>
        public static bool Initialize()
        {
            if (_initialized)
                return _initSuccess;

            try
            {
                // 直接调用ec115_init
                int result = ec115_init();
                // Only a native status of 0 counts as success.
                _initSuccess = (result == 0);
                _initialized = true;
                return _initSuccess;
            }
            catch (Exception)
            {
                // An exception, for example when the library cannot be loaded, is cached as a
                // failed start, so later calls return false without trying again.
                _initialized = true;
                _initSuccess = false;
                return false;
            }
        }

        /// <summary>
        /// 生成EC115令牌
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="timestamp">Unix时间戳</param>
        /// <param name="fileSize">文件大小</param>
        /// <param name="fileSha">文件SHA1值</param>
        /// <param name="filePreSha">文件前128KB的SHA1值</param>
        /// <param name="appVersion">应用版本</param>
        /// <returns>加密令牌或null</returns>
        public static string? GetToken(string userId, int timestamp, long fileSize, 
            string fileSha, string filePreSha, string appVersion = "32.2.6")
        {
            // Starts the engine on the first call; later calls only check the cached outcome.
            if (!_initialized)
                Initialize();

            if (!_initSuccess)
                return null;

            try
            {
                // 转换参数
                uint uid = uint.Parse(userId);
                // uint.Parse on the line above throws for a null, non-numeric or out-of-range
                // userId, and the catch turns that into null.
                long tm = timestamp;
                byte[] sha1Bytes = Encoding.UTF8.GetBytes(fileSha);
                // A null or empty filePreSha is passed as a zero-length array with length 0.
                byte[] preShaBytes = string.IsNullOrEmpty(filePreSha) ? new byte[0] : Encoding.UTF8.GetBytes(filePreSha);
                byte[] appVersionBytes = Encoding.UTF8.GetBytes(appVersion);
                
                // 分配输出缓冲区
                byte[] tokenBuffer = new byte[10240];
                // Capacity goes in and the token byte count comes out; only that many bytes are
                // decoded below.
                int tokenLen = 10240;
                
                // 调用原生方法
                int result = ec115_get_token(
                    uid, 
                    tm, 
                    fileSize, 
                    sha1Bytes, sha1Bytes.Length,
                    preShaBytes, preShaBytes.Length,
                    appVersionBytes, appVersionBytes.Length,
                    tokenBuffer, 
                    ref tokenLen);
                
                // Needs a zero status and a non-empty token; anything else returns null.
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
