namespace BrivaVo.ConnectHub3.Maui.Utility;

/// <summary>
/// Answers about the device the app runs on.
/// </summary>
public class DeviceHandler
{
  /// <summary>
  /// The highlight colour of the current theme as a hex string: light grey for Light, dark grey
  /// for Dark; with no theme set by the user, the one the system requests.
  /// </summary>
  public object GetControlColor()
  {
    var theme = Application.Current?.UserAppTheme ?? AppTheme.Unspecified;
    if (theme == AppTheme.Unspecified)
    {
      theme = Application.Current?.RequestedTheme ?? AppTheme.Unspecified;
    }
    return theme == AppTheme.Light ? "#E2E2E2" : "#595959";
  }
}
