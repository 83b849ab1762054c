using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;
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
        private async Task OpenLicences()
        {
            await OpenPage(ProductPages.Licenses);
        }

        [RelayCommand]
        private async Task OpenPolicy()
        {
            await OpenPage(ProductPages.Policy);
        }

        private static async Task OpenPage(string address)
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
    }
}
