/*
 * Backs the Licenses settings page with link colours, sizes and two commands. Each command opens a
 * product page in the browser through ProductPages.Open, which logs a failure instead of throwing,
 * so a click that can't open the page leaves the page as it was.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Settings, Licenses page: links to the licenses and the privacy policy.
    /// </summary>
    public partial class VmLicencesSettingsContent : ViewModel
    {
        [ObservableProperty]
        private object _lisenceLinkBackGroundColor = Colors.Transparent;

        [ObservableProperty]
        private object _policyLinkBackGroundColor = Colors.Transparent;

        [ObservableProperty]
        private double _textSizeM = 20.0;

        [ObservableProperty]
        private double _textSizeS = 15.0;

        [ObservableProperty]
        private double _spaceS = 20.0;

        [ObservableProperty]
        private double _spaceSS = 10.0;

        [RelayCommand]
        private Task OpenLicences() => ProductPages.Open(ProductPages.Licenses);

        [RelayCommand]
        private Task OpenPolicy() => ProductPages.Open(ProductPages.Policy);
    }
}
