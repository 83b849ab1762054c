using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Maui.Utility;

/// <summary>
/// The product's web pages the app opens in the browser, on the product site; like the cloud
/// hosts, they follow CONNECTHUB_CLOUD_URL when it is set.
/// </summary>
public static class ProductPages
{
  public static string WhatsNew => CloudAddress.Resolve("https://connect.brivavo.com/whatsnew");

  public static string Licenses => CloudAddress.Resolve("https://connect.brivavo.com/licenses");

  public static string Policy => CloudAddress.Resolve("https://connect.brivavo.com/policy");

  public static string Help => CloudAddress.Resolve("https://connect.brivavo.com/help");

  /// <summary>
  /// Opens the page in the browser; a failure is logged, not thrown.
  /// </summary>
  public static async Task Open(string address)
  {
    try
    {
      await Browser.Default.OpenAsync(address);
    }
    catch (Exception ex)
    {
      Log.logger.Error($"Failed to open {address}: {ex.Message}");
    }
  }

  /// <summary>
  /// The printer drivers, by the name the driver download window shows, and their download pages.
  /// </summary>
  public static IReadOnlyList<(string Name, string Link)> Drivers => new[]
  {
    ("SV-300 Printer Driver", CloudAddress.Resolve("https://connect.brivavo.com/drivers/sv-300")),
  };
}
