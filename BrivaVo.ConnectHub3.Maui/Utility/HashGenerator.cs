using System.Security.Cryptography;
using System.Text;

namespace BrivaVo.ConnectHub3.Maui.Utility;

public static class HashGenerator
{
  /// <summary>
  /// SHA-256 of the UTF-8 text, as lower-case hex.
  /// </summary>
  public static string GenerateHash(string text)
  {
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
  }
}
