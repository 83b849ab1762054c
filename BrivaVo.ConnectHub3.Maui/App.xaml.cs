using System.Globalization;

namespace BrivaVo.ConnectHub3.Maui;

public partial class App : Application
{
  /// <summary>
  /// The saved theme ("Default", "Dark", "Light") and language ("ja-JP", "en-US") are applied
  /// before the first page is built.
  /// </summary>
  public App()
  {
    InitializeComponent();

    UserAppTheme = Preferences.Default.Get("AppTheme", "Default") switch
    {
      "Dark" => AppTheme.Dark,
      "Light" => AppTheme.Light,
      _ => AppTheme.Unspecified,
    };
    var culture = new CultureInfo(Preferences.Default.Get("Language", "en-US") == "ja-JP" ? "ja-JP" : "en-US");
    CultureInfo.DefaultThreadCurrentUICulture = culture;
    CultureInfo.CurrentUICulture = culture;
  }

  protected override Window CreateWindow(IActivationState activationState)
  {
    var window = new Window(new AppShell());
    // Loops that wait to show popups stop once the window goes.
    window.Destroying += async (s, e) =>
    {
      Core.Application.IsAppClosing = true;
      await Models.DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
    };
#if MACCATALYST
    window.Created += async (s, e) => await (IPlatformApplication.Current?.Services.GetService<Services.ITrayService>()?.Initialize(window) ?? Task.CompletedTask);
#endif
    return window;
  }
}
