/*
 * Drives a settings panel with four pages (general, what's new, licences, about). Each page view
 * is built once in the constructor and reused, and a button command swaps the bound SettingView to
 * that page. Every page switch runs the same three steps: set SettingView, highlight the matching
 * button through ChangeSettingsContentsButtonColor, and raise the matching IsShown flag through
 * SetShowContents, so view, highlight and flags stay in step. Closing resets the panel to the
 * general page, awaits the what's-new page's Finalize and then calls the owner's close callback.
 * UpdateContentsSize rescales the bound sizes by a display density.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Maui.Views;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Setting画面
    /// </summary>
    public partial class VmSettingContents : ViewModel
    {
        /// <summary>
        /// The page views are created once and kept, so switching pages hands back the same
        /// instance rather than a new one.
        /// </summary>
        private readonly GeneralSettingsContent _generalSettingsContent;
        private readonly WhatsNewSettingsContent _whatsNewSettingsContent;
        private readonly LicencesSettingsContent _licencesSettingsContent;
        private readonly AboutSettingsContent _aboutSettingsContent;
        /// <summary>
        /// Supplied by the owner and invoked as the last step of OnCloseButtonClicked.
        /// </summary>
        private readonly Action _close;
        private readonly Action<string, string, string> _displayAlert;
        /// <summary>
        /// Holds the page currently bound for display; it is always one of the four page fields
        /// above.
        /// </summary>
        [ObservableProperty]
        private ContentView _settingView;

        /// <summary>
        /// Typed object because these receive both Colors.Transparent and the hex string returned
        /// by GetSelectedColor.
        /// </summary>
        [ObservableProperty]
        private object _generalButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        [ObservableProperty]
        private object _whatsNewButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        [ObservableProperty]
        private object _lisencesButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        [ObservableProperty]
        private object _aboutButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        [ObservableProperty]
        private object _closeButtonColor = Microsoft.Maui.Graphics.Colors.Transparent;

        /// <summary>
        /// After construction and after each page switch exactly one of these flags is true;
        /// SetButtonColor reads them to find the button to recolour.
        /// </summary>
        [ObservableProperty]
        private bool _isShownGeneralContents;
        [ObservableProperty]
        private bool _isShownWhatsNewContents;
        [ObservableProperty]
        private bool _isShownLisencesContents;
        [ObservableProperty]
        private bool _isShownAboutContents;

        /// <summary>
        /// Each read of these properties builds a new command instance; the page commands run
        /// synchronously, while the close command is asynchronous.
        /// </summary>
        public ICommand GeneralButtonCommand => new RelayCommand(OnGeneralButtonClicked);
        public ICommand WhatsNewButtonCommand => new RelayCommand(OnWhatsNewButtonClicked);
        public ICommand LisencesButtonCommand => new RelayCommand(OnLisencesButtonClicked);
        public ICommand AboutButtonCommand => new RelayCommand(OnAboutButtonClicked);
        public ICommand CloseButtonCommand => new AsyncRelayCommand(OnCloseButtonClicked);

        /// <summary>
        /// For the sizes UpdateContentsSize rescales, these defaults equal what it computes at a
        /// density of 1, e.g. 1000 / 1 = 1000 for ViewArea.
        /// </summary>
        [ObservableProperty] private double _viewArea = 1000;
        [ObservableProperty] private double _textSizeLL = 30;
        [ObservableProperty] private double _textSizeL = 25;
        [ObservableProperty] private double _textSizeM= 20;
        [ObservableProperty] private double _textSizeS = 15;
        [ObservableProperty] private double _machineInfoIconSize = 30;
        [ObservableProperty] private double _submoduleIconSize = 35;
        [ObservableProperty] private double _space4L = 100;
        [ObservableProperty] private double _space3L = 60;
        [ObservableProperty] private double _spaceLL = 50;
        [ObservableProperty] private double _spaceL = 40;
        [ObservableProperty] private double _spaceM = 30;
        [ObservableProperty] private double _spaceS = 20;
        [ObservableProperty] private double _buttonHeight = 50;
        [ObservableProperty] private double _buttonWidth = 150;

        /// <summary>
        /// SetButtonColor is handed to the general page as a callback. _settingView is set through
        /// its backing field so it is non-null before Initialize runs.
        /// </summary>
        public VmSettingContents(Action close, Action<string, string, string> displayAlert)
        {
            _generalSettingsContent = new GeneralSettingsContent(SetButtonColor);
            _whatsNewSettingsContent = new WhatsNewSettingsContent();
            _licencesSettingsContent = new LicencesSettingsContent();
            _aboutSettingsContent = new AboutSettingsContent();
            _settingView = _generalSettingsContent;
            _displayAlert = displayAlert;
            _close = close;
            Initialize();
        }

        /// <summary>
        /// Makes the general page the starting selection by running the same three steps as a click
        /// on its button.
        /// </summary>
        private void Initialize()
        {
            SettingView = _generalSettingsContent;
            ChangeSettingsContentsButtonColor("GeneralButtonBackgroundColor");
            SetShowContents("IsShownGeneralContents");
            ResourceList gcodeHeader = new ResourceList();
            ResourceList gcodeCommand = new ResourceList();
            ResourceList gcodeVariableList = new ResourceList();
            gcodeHeader.Data.Add(new ResourceList.Resource() { Title = "Type", DataType = "TEXT", Data = string.Empty });
            gcodeCommand.Data.Add(new ResourceList.Resource() { Title = "Value", DataType = "TEXT", Data = string.Empty });

        }

        /// <summary>
        /// Awaits only the what's-new page's Finalize; OnCloseButtonClicked awaits this before
        /// invoking the close callback.
        /// </summary>
        public async Task Finalize()
        {
            await _whatsNewSettingsContent.Finalize();
        }

        /// <summary>
        /// Each page handler passes string keys that must match the switch cases exactly. A
        /// misspelt key falls to the default branch and silently changes nothing.
        /// </summary>
        private void OnGeneralButtonClicked()
        {
            SettingView = _generalSettingsContent;
            ChangeSettingsContentsButtonColor("GeneralButtonBackgroundColor");
            SetShowContents("IsShownGeneralContents");
        }

        private void OnWhatsNewButtonClicked()
        {
            SettingView = _whatsNewSettingsContent;
            ChangeSettingsContentsButtonColor("WhatsNewButtonBackgroundColor");
            SetShowContents("IsShownWhatsNewContents");
        }

        private void OnLisencesButtonClicked()
        {
            SettingView = _licencesSettingsContent;
            ChangeSettingsContentsButtonColor("LisencesButtonBackgroundColor");
            SetShowContents("IsShownLisencesContents");
        }

        private void OnAboutButtonClicked()
        {
            SettingView = _aboutSettingsContent;
            ChangeSettingsContentsButtonColor("AboutButtonBackgroundColor");
            SetShowContents("IsShownAboutContents");
        }

        /// <summary>
        /// Each case sets the chosen button to the selection colour and the other three to
        /// transparent, so at most one button is highlighted. An unmatched key leaves all four
        /// unchanged.
        /// </summary>
        private void ChangeSettingsContentsButtonColor(string content)
        {
            switch (content)
            {
                case "GeneralButtonBackgroundColor":
                    GeneralButtonBackgroundColor = GetSelectedColor();
                    WhatsNewButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    LisencesButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    AboutButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                  break;
                case "WhatsNewButtonBackgroundColor":
                    GeneralButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    WhatsNewButtonBackgroundColor = GetSelectedColor();
                    LisencesButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    AboutButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    break;
                case "LisencesButtonBackgroundColor":
                    GeneralButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    WhatsNewButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    LisencesButtonBackgroundColor = GetSelectedColor();
                    AboutButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    break;
                case "AboutButtonBackgroundColor":
                    GeneralButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    WhatsNewButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    LisencesButtonBackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    AboutButtonBackgroundColor = GetSelectedColor();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The user's explicit theme wins; if it is neither Light nor Dark, the system theme
        /// decides. Trace: UserAppTheme Light gives #E2E2E2, Dark gives #595959, unspecified with
        /// RequestedTheme Light gives #E2E2E2. With no current Application, every comparison is
        /// false and the result is #595959.
        /// </summary>
        private static string GetSelectedColor()
        {
            return Microsoft.Maui.Controls.Application.Current?.UserAppTheme == AppTheme.Light ? "#E2E2E2" : Microsoft.Maui.Controls.Application.Current?.UserAppTheme == AppTheme.Dark ? "#595959" : Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Light ? "#E2E2E2" : "#595959";
        }

        /// <summary>
        /// Mirrors ChangeSettingsContentsButtonColor: one flag becomes true and the rest false. An
        /// unmatched key changes no flag.
        /// </summary>
        private void SetShowContents(string content)
        {
            switch (content)
            {
                case "IsShownGeneralContents":
                    IsShownGeneralContents = true;
                    IsShownWhatsNewContents = false;
                    IsShownLisencesContents = false;
                    IsShownAboutContents = false;
                    break;
                case "IsShownWhatsNewContents":
                    IsShownGeneralContents = false;
                    IsShownWhatsNewContents = true;
                    IsShownLisencesContents = false;
                    IsShownAboutContents = false;
                    break;
                case "IsShownLisencesContents":
                    IsShownGeneralContents = false;
                    IsShownWhatsNewContents = false;
                    IsShownLisencesContents = true;
                    IsShownAboutContents = false;
                    break;
                case "IsShownAboutContents":
                    IsShownGeneralContents = false;
                    IsShownWhatsNewContents = false;
                    IsShownLisencesContents = false;
                    IsShownAboutContents = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resetting to the general page first means the panel shows that page when it is next
        /// opened. Finalize is awaited before _close so the what's-new page has finished before the
        /// panel is dismissed.
        /// </summary>
        private async Task OnCloseButtonClicked()
        {
            SettingView = _generalSettingsContent;
            ChangeSettingsContentsButtonColor("GeneralButtonBackgroundColor");
            SetShowContents("IsShownGeneralContents");
            await Finalize();
            _close.Invoke();
        }

        /// <summary>
        /// 表示中の画面のボタンの色をSelect状態にする
        /// </summary>
        public void SetButtonColor()
        {
            // Re-applies the selection colour only to the shown page's button and leaves the
            // others as they are. Because the colour is recomputed here, the highlight follows
            // whatever theme is current when this is called. The checks are independent ifs, but
            // the flags keep only one true.
            if (IsShownGeneralContents)
            {
                GeneralButtonBackgroundColor = GetSelectedColor();
            }
            if (IsShownWhatsNewContents)
            {
                WhatsNewButtonBackgroundColor = GetSelectedColor();
            }
            if (IsShownLisencesContents)
            {
                LisencesButtonBackgroundColor = GetSelectedColor();
            }
            if (IsShownAboutContents)
            {
                AboutButtonBackgroundColor = GetSelectedColor();
            }
        }

        /// <summary>
        /// Divides each literal base value by density, so repeated calls do not compound. Example:
        /// density 2 gives ViewArea 1000 / 2 = 500, TextSizeM 20 / 2 = 10 and ButtonWidth 150 / 2 =
        /// 75. These are double divisions, so a density of zero yields infinite sizes rather than
        /// an exception.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            ViewArea = 1000 / density;
            TextSizeLL = 30 / density;
            TextSizeL = 25 / density;
            TextSizeM = 20 / density;
            TextSizeS = 15 / density;
            Space4L = 100 / density;
            Space3L = 60 / density;
            SpaceLL = 50 / density;
            SpaceL = 40 / density;
            SpaceM = 30 / density;
            ButtonHeight = 50 / density;
            ButtonWidth = 150 / density;
        }
    }
}
