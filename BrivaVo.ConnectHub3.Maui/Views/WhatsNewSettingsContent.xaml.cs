/*
 * Hosts the What's New settings panel: the constructor builds, binds and initializes its own view
 * model, and the owner awaits Finalize to save settings; hovering the link tints its background.
 */
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class WhatsNewSettingsContent : ContentView
{
    public readonly VmWhatsNewSettingsContent _context;

    public WhatsNewSettingsContent()
    {
        InitializeComponent();

        _context = new VmWhatsNewSettingsContent();
        BindingContext = _context;

        _context.Initialize();
    }

    public async Task Finalize()
    {
        await _context.SaveSettings();
    }

    /// <summary>
    /// An explicit user theme wins; otherwise the system theme decides, so Unspecified with a Dark
    /// system (or no Application) yields "#595959".
    /// </summary>
    private static object GetControlColor()
    {
        if (Application.Current?.UserAppTheme == AppTheme.Light)
        {
            return "#E2E2E2"; // LightGray in LightTheme
        }
        if (Application.Current?.UserAppTheme == AppTheme.Dark)
        {
            return "#595959"; // DarkGray in DarkTheme
        }
        if (Application.Current?.RequestedTheme == AppTheme.Light)
        {
            return "#E2E2E2"; // LightGray in LightTheme
        }
        return "#595959"; // DarkGray in DarkTheme
    }

    private void OnWhatsNewLinkPointerEntered(object sender, PointerEventArgs e)
    {
        _context.WhatsNewLinkBackGroundColor = GetControlColor();
    }

    private void OnWhatsNewLinkPointerExited(object sender, PointerEventArgs e)
    {
        // Exit assigns a Color while entry assigns a hex string, so the property takes either
        // value.
        _context.WhatsNewLinkBackGroundColor = Colors.Transparent;
    }
}
