/*
 * Returns the port value parsed as an IPAddress when its text is a valid address, and otherwise
 * its text as a string, so callers must check the returned type.
 */
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    /// <summary>
    /// 汎用のUtility関数をまとめたクラスです。
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// ポートの文字列に応じてVaridを返します。
        /// </summary>
        public static object ParsePort(object port)
        {
            if (IPAddress.TryParse(port.ToString(), out var address)) {
                return address;
            }
            return port.ToString() ?? string.Empty;
        }
    }
}
