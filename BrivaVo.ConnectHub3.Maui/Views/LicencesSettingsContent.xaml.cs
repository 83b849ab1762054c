/*
 * Gives two links in a licences settings view a hover highlight. The constructor creates the view
 * model and binds it, and the pointer handlers write background colors to it. Entering a link sets
 * a theme-dependent gray; leaving resets it to transparent.
 */
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class LicencesSettingsContent : ContentView
{
    public readonly VmLicencesSettingsContent _context;

    public LicencesSettingsContent()
    {
        InitializeComponent();

        _context = new VmLicencesSettingsContent();
        BindingContext = _context;
    }

    /// <summary>
    /// The explicit user theme wins. When it is unset, the system-requested theme decides. Any
    /// non-Light result, including a null Application.Current, gives the dark gray.
    /// </summary>
    private static object GetControlColor()
    {
        if (Application.Current?.UserAppTheme == AppTheme.Light)
        {
            return "#E2E2E2"; // Light mode
        }
        else if (Application.Current?.UserAppTheme == AppTheme.Dark)
        {
            return "#595959"; // Dark mode
        }
        else
        {
            if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                // For light mode
                return "#E2E2E2";
            }
            else
            {
                // For dark mode
                return "#595959";
            }
        }
    }

    private void OnLisenceLinkPointerEntered(object sender, PointerEventArgs e)
    {
        // This property receives a hex string here but a Color on exit.
        _context.LisenceLinkBackGroundColor = GetControlColor();
    }

    private void OnLisenceLinkPointerExited(object sender, PointerEventArgs e)
    {
        _context.LisenceLinkBackGroundColor = Colors.Transparent;
    }

    private void OnPolicyLinkPointerEntered(object sender, PointerEventArgs e)
    {
        _context.PolicyLinkBackGroundColor = GetControlColor();
    }

    private void OnPolicyLinkPointerExited(object sender, PointerEventArgs e)
    {
        _context.PolicyLinkBackGroundColor = Colors.Transparent;
    }
}
