using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmGeneralSettingsContent : ViewModel
    {
        private const string LanguageSettingsKey = "Language";
        private const string AppThemeSettingKey = "AppTheme";
        private const string JAPANESE = "ja-JP";
        private const string ENGLISH = "en-US";
        private const string DEFAULT = "Default";
        private const string DARK = "Dark";
        private const string LIGHT = "Light";
        /// <summary>
        /// Read once when the view model is built; Theme's setter writes through to the same key.
        /// </summary>
        private string _theme = Preferences.Default.Get(AppThemeSettingKey, DEFAULT);

        /// <summary>
        /// Each get returns a new RelayCommand, so bindings that read the property again get a
        /// different instance.
        /// </summary>
        public ICommand DefaultThemeCommand { get { return new RelayCommand(this.TurnDefaultTheme); } }
        public ICommand DarkThemeCommand { get { return new RelayCommand(this.TurnDarkTheme); } }
        public ICommand LightThemeCommand { get { return new RelayCommand(this.TurnLightTheme); } }

        private Action? NotifyChangedTheme;

        [ObservableProperty]
        private object _defaultThemeBorderColor = Colors.Transparent;

        [ObservableProperty]
        private object _darkThemeBorderColor = Colors.Transparent;

        [ObservableProperty]
        private object _lightThemeBorderColor = Colors.Transparent;

        [ObservableProperty]
        private double _textSizeLL = 30.0;

        [ObservableProperty]
        private double _textSizeL = 25.0;

        [ObservableProperty]
        private double _textSizeM = 20.0;

        [ObservableProperty]
        private double _textSizeS = 15.0;

        [ObservableProperty]
        private double _spaceLLL = 70.0;

        [ObservableProperty]
        private double _spaceLL = 50.0;

        [ObservableProperty]
        private double _spaceL = 40.0;

        [ObservableProperty]
        private double _spaceM = 30.0;

        [ObservableProperty]
        private double _spaceS = 20.0;

        [ObservableProperty]
        private double _spaceSS = 10.0;

        [ObservableProperty]
        private double _pickerWidth = 500.0;

        [ObservableProperty]
        private double _themeSize = 130.0;

        private int _selectLanguageIndex = 1;
        private string _selectLanguageItem = ENGLISH;


        /// <summary>
        /// The callback runs after every theme change so the owner can refresh views that do not
        /// bind to this view model.
        /// </summary>
        public VmGeneralSettingsContent(Action notifyChangedTheme)
        {
            NotifyChangedTheme = notifyChangedTheme;
        }

        /// <summary>
        /// Call after construction so the border highlight and language picker reflect the stored
        /// settings.
        /// </summary>
        public void Initialize()
        {
            ChangeSettingsContentsButtonColor();

            var selectedLanguage = Preferences.Default.Get(LanguageSettingsKey, ENGLISH);
            // Only an exact "ja-JP" selects Japanese; anything else is normalised to English and
            // saved back.
            if (selectedLanguage == JAPANESE)
            {
                SelectLanguageItem = selectedLanguage;
                SelectLanguageIndex = 0;
            }
            else
            {
                // English if other language setting
                SelectLanguageItem = ENGLISH;
                SelectLanguageIndex = 1;
            }
        }

        public string Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                Preferences.Default.Set(AppThemeSettingKey, value);
            }
        }

        void TurnDefaultTheme()
        {
            if (Application.Current != null)
            {
                // Follow-system reads the macOS "AppleInterfaceStyle" default, which is "Dark"
                // only in dark mode; a missing key falls to the default branch and gives Light.
#if MACCATALYST
                switch (Foundation.NSUserDefaults.StandardUserDefaults.StringForKey("AppleInterfaceStyle"))
#else
                switch (Application.Current.RequestedTheme.ToString())
#endif
                {
                    case DARK:
                        Application.Current.UserAppTheme = AppTheme.Dark;
                        break;
                    case LIGHT:
                        Application.Current.UserAppTheme = AppTheme.Light;
                        break;
                    default:
                        Application.Current.UserAppTheme = AppTheme.Light;
                        break;
                }
                // Theme is stored as "Default", not the resolved Dark or Light, so a later start
                // still follows the system instead of a frozen choice.
                Theme = DEFAULT;
                // The border colour must be recomputed after UserAppTheme changes, because
                // GetSelectedColor reads the theme just set.
                ChangeSettingsContentsButtonColor();
                NotifyChangedTheme?.Invoke();
            }
        }

        void TurnDarkTheme()
        {
            if (Application.Current != null)
            {
                Application.Current.UserAppTheme = AppTheme.Dark;
                Theme = DARK;
                ChangeSettingsContentsButtonColor();
                NotifyChangedTheme?.Invoke();
            }
        }

        void TurnLightTheme()
        {
            if (Application.Current != null)
            {
                Application.Current.UserAppTheme = AppTheme.Light;
                Theme = LIGHT;
                ChangeSettingsContentsButtonColor();
                NotifyChangedTheme?.Invoke();
            }
        }

        private void ChangeSettingsContentsButtonColor()
        {
            // An unknown stored value, such as a string saved under another name, matches no case
            // and leaves all three borders unchanged.
            switch (Theme)
            {
                case DEFAULT:
                    DefaultThemeBorderColor = GetSelectedColor();
                    DarkThemeBorderColor = Colors.Transparent;
                    LightThemeBorderColor = Colors.Transparent;
                    break;
                case DARK:
                    DefaultThemeBorderColor = Colors.Transparent;
                    DarkThemeBorderColor = GetSelectedColor();
                    LightThemeBorderColor = Colors.Transparent;
                    break;
                case LIGHT:
                    DefaultThemeBorderColor = Colors.Transparent;
                    DarkThemeBorderColor = Colors.Transparent;
                    LightThemeBorderColor = GetSelectedColor();
                    break;
                default:
                    break;
            }
        }

        private static string GetSelectedColor()
        {
            // An explicit user theme wins; only when UserAppTheme is Unspecified does the
            // requested system theme decide, and anything but Light gets the dark highlight.
            if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                return "#E2E2E2";
            }
            else if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                return "#595959";
            }
            else if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                return "#E2E2E2";
            }
            else
            {
                return "#595959";
            }
        }

        public int SelectLanguageIndex
        {
            get
            {
                return
                    _selectLanguageIndex;
            }
            set
            {
                // The equality check stops repeated writes; Initialize sets SelectLanguageItem
                // itself, so setting the index to an unchanged value saves nothing further.
                if (_selectLanguageIndex != value)
                {
                    _selectLanguageIndex = value;
                    OnPropertyChanged("SelectLanguageIndex");
                    // Changing the index also saves the matching language, so the picker index and
                    // the stored culture string stay paired (0 is ja-JP, 1 is en-US).
                    SetSelectedLanguage(value);
                }
            }
        }

        public string SelectLanguageItem
        {
            get
            {
                return _selectLanguageItem;
            }
            set
            {
                // Every assignment writes the preference, even when the value is unchanged.
                _selectLanguageItem = value;
                Preferences.Default.Set(LanguageSettingsKey, value);
                OnPropertyChanged("SelectLanguageItem");
            }
        }

        /// <summary>
        /// Sets the language item for the selected index
        /// </summary>
        /// <param name="selectedIndex">selected index of picker spinner</param>
        public void SetSelectedLanguage(int selectedIndex)
        {
            switch (selectedIndex)
            {
                case 0:
                    // Japanese
                    SelectLanguageItem = JAPANESE;
                    break;
                case 1:
                // Any index other than 0, including -1 from a cleared picker, is saved as English.
                default:
                    // English
                    SelectLanguageItem = ENGLISH;
                    break;
            }
        }
        /// <summary>
        /// Each size is its base value divided by density, so density 2.0 turns text size 30 into
        /// 15 and picker width 500 into 250; density must not be zero.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            TextSizeLL = 30.0 / density;
            TextSizeL = 25.0 / density;
            TextSizeM = 20.0 / density;
            TextSizeS = 15.0 / density;
            SpaceLLL = 70.0 / density;
            SpaceLL = 50.0 / density;
            SpaceL = 40.0 / density;
            SpaceM = 30.0 / density;
            SpaceS = 20.0 / density;
            SpaceSS = 10.0 / density;
            PickerWidth = 500.0 / density;
            ThemeSize = 130.0 / density;
        }
    }
}
