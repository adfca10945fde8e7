/*
 * String and exception helpers for size parsing, message cleanup and reading HTTP status codes.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Dorrevio.Net.Utility
{
    public static class Extensions
    {
        public static long ParseBytes(this String size)
        {
            // For "5M", 'm' is at index 1, so power is 2 and the result is 5 << 20; with no
            // suffix, power is 0 and the whole string is parsed.
            var power = "kmg".IndexOf(Char.ToLower(size[^1])) + 1;
            return Int64.Parse(power == 0 ? size : size[..^1]) << (10 * power);
        }

        public static String CleanMsg(this String msg)
        {
            return Regex.Replace(msg, @"\s+", " ").Trim();
        }

        public static String Summary(this WebException ex)
        {
            // Null when the exception carries no HTTP response.
            return ex.Response is HttpWebResponse resp ? $"{(int)resp.StatusCode} {resp.StatusDescription}" : null;
        }

        public static Exception Unwrapped(this Exception ex)
        {
            return ex.InnerException == null ? ex : ex.InnerException.Unwrapped();
        }

        public static HttpStatusCode? RespCode(this Exception ex)
        {
            // The status of the innermost exception, and only when that exception is a
            // WebException with an HTTP response; otherwise null.
            return ((ex.Unwrapped() as WebException)?.Response as HttpWebResponse)?.StatusCode;
        }
    }
}
