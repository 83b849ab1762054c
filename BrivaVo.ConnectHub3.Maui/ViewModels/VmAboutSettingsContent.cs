/*
 * Holds the About page's bound text and sizes. The version string is built once in the constructor
 * from the assembly version. The help command opens the product help page in the browser, and
 * ProductPages.Open only logs a failure, so the page stays as it was.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Settings, About page: the running hub's version, the copyright and a link to the help.
    /// </summary>
    public partial class VmAboutSettingsContent : ViewModel
    {
        [ObservableProperty]
        private string _versionString = string.Empty;

        [ObservableProperty]
        private string _copyrightString = "Copyright \u00A9 BrivaVo. All rights reserved.";

        [ObservableProperty]
        private object _helpLinkBackGroundColor = Colors.Transparent;

        [ObservableProperty]
        private double _textSizeM = 20.0;

        [ObservableProperty]
        private double _textSizeS = 15.0;

        [ObservableProperty]
        private double _spaceS = 20.0;

        [ObservableProperty]
        private double _spaceSS = 10.0;

        public VmAboutSettingsContent()
        {
            VersionString = $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";
        }

        [RelayCommand]
        private Task OpenAbout() => ProductPages.Open(ProductPages.Help);
    }
}
