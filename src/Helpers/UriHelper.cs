using System.Text;

namespace Talrovik.Helpers
{
    /// <summary>
    /// URI 辅助类 - 提供统一的 URI 编码功能
    /// 确保与 115 OSS 服务器的签名机制兼容
    /// </summary>
    public static class UriHelper
    {
        /// <summary>
        /// Percent-encode all characters except RFC 3986 unreserved characters.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>The result.</returns>
        public static string PercentEncode(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Returns null for null and empty for empty, without encoding.
                return input;
            }

            var builder = new StringBuilder(input.Length * 2);

            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if ((ch >= 'A' && ch <= 'Z') ||
                    (ch >= 'a' && ch <= 'z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '-' || ch == '.' || ch == '_' || ch == '~')
                {
                    //Unreserved characters
                    builder.Append(ch);
                }
                else
                {
                    // Each UTF-16 unit is encoded alone, except that a surrogate pair is encoded
                    // together as one four-byte UTF-8 character. Example:
                    // 'é' gives %C3%A9.
                    var text = char.IsHighSurrogate(ch) && i + 1 < input.Length && char.IsLowSurrogate(input[i + 1])
                        ? input.Substring(i++, 2)
                        : ch.ToString();
                    var utf8Bytes = Encoding.UTF8.GetBytes(text);
                    foreach (byte utf8Byte in utf8Bytes)
                    {
                        // Uppercase hex is required so the encoded text matches what the signing
                        // side computes.
                        builder.AppendFormat("%{0:X2}", utf8Byte);
                    }
                }
            }

            return builder.ToString();
        }
    }
}
