using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Settings, What's New page: whether What's New is checked, and a link to the page.
    /// </summary>
    public partial class VmWhatsNewSettingsContent : ViewModel
    {
        /// <summary>
        /// Kept as EventScheduler.IsCheckWhatsNew: read by Initialize, stored by SaveSettings.
        /// </summary>
        [ObservableProperty]
        private bool _isShowWhatsNewToggle;

        [ObservableProperty]
        private object _whatsNewLinkBackGroundColor = Colors.Transparent;

        [ObservableProperty]
        private double _textSizeM = 20.0;

        [ObservableProperty]
        private double _textSizeS = 15.0;

        [ObservableProperty]
        private double _spaceS = 20.0;

        [ObservableProperty]
        private double _spaceSS = 10.0;

        [ObservableProperty]
        private double _switchScale = 1.0;

        [ObservableProperty]
        private Thickness _switchMargin = new Thickness(0.0, 0.0, 10.0, 0.0);

        public void Initialize()
        {
            IsShowWhatsNewToggle = DIContainer.EventSchedulerInstance().IsCheckWhatsNew;
        }

        /// <summary>
        /// The scheduler's setter does not wait for its write, so the setting is written here too
        /// and the task ends once it is stored.
        /// </summary>
        public Task SaveSettings()
        {
            DIContainer.EventSchedulerInstance().IsCheckWhatsNew = IsShowWhatsNewToggle;
            return DIContainer.EventSchedulerInstance().UpdateHubSettings("ShowWhatsNew", IsShowWhatsNewToggle.ToString());
        }

        [RelayCommand]
        private Task ShowWhatsNew() => ProductPages.Open(ProductPages.WhatsNew);
    }
}
