/*
 * Runs a splash page whose view model raises events for each startup outcome, such as a first
 * launch, a missing certificate, network trouble or a ready main screen. The page answers each
 * event by navigating through Shell or by showing an alert or popup. It reports the user's choice
 * back through two view model flags: CanProceedSplashProcess pauses or resumes startup, and
 * FinishApplication marks the app to exit. The process exits only when CloseWindow fires after
 * FinishApplication is set. Initialize starts the view model's work once the constructor has
 * attached every handler.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Platform;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class SplashContent : ContentPage {
    /// <summary>
    /// Created once in the constructor and shared by every handler below; its two flags are the
    /// page's only way of reporting back to the startup logic.
    /// </summary>
    readonly VmSplashContent ViewModel;

    public SplashContent()
    {
        InitializeComponent();

        ViewModel = new VmSplashContent();
        BindingContext = ViewModel;

        // Handlers route their page and Shell calls through Dispatcher, so these calls run on the
        // UI thread whichever thread raises the event.
        ViewModel.ShowWelcomeWindow += () => Dispatcher.DispatchAsync(async () => {
            // 初めての起動
            ViewModel.CanProceedSplashProcess = false;
            await Shell.Current.GoToAsync("//WelcomePage");
            Shell.Current.IsVisible = false;
        });

        // The popup cannot be dismissed by tapping outside, so the button is its only way out.
        // Clicking it sets FinishApplication without exiting, which leaves the exit to a later
        // CloseWindow event.
        ViewModel.ShowCertificateWarnigWindow += () => Dispatcher.DispatchAsync(() => {
            Shell.Current.IsVisible = false;
            var btn = new Button {
                Text = "アプリを終了",
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.End,
                Margin = 2
            };
            ViewModel.CanProceedSplashProcess = false;
            var popup = new Popup() {
                Color = Colors.White,
                CanBeDismissedByTappingOutsideOfPopup = false
            };
            popup.Content = new VerticalStackLayout() {
                BackgroundColor = Colors.Red,
                Padding = 50,
                Children = {
                    new Label(){
                        Text="必要な証明書がインストールされていません。\n下記のリンクから証明書をダウンロードしてください。",
                        FontSize = 15,
                        HorizontalOptions = LayoutOptions.Start,
                        Margin = new Thickness(2,2,2,10),
                    },
                    new HyperlinkLabel(){
                        Text="ダウンロード",
                        Url="https://cacerts.digicert.com/DigiCertGlobalRootG2.crt",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalOptions = LayoutOptions.Start,
                        Margin = new Thickness(10,10,2,2),
                    },
                    new HyperlinkLabel(){
                        Text="ヘルプ",
                        Url="https://support.vendor.example/hc/ja/articles/14639593915033-certificate-help",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalOptions = LayoutOptions.Start,
                        Margin = new Thickness(10,2,2,2),
                    },
                    btn
                },
            };
            btn.Clicked += (sender, args) =>
            {
                ViewModel.FinishApplication = true;
            };
            this.ShowPopup(popup);
        });

        // Unlike the handlers above, this one clears the flag before the alert is queued, so
        // startup is paused even before the dialog appears.
        ViewModel.ShowCheckNetworkWindow += () => {
            ViewModel.CanProceedSplashProcess = false;
            Dispatcher.DispatchAsync(async () => {
                // DisplayAlert returns true for the accept button "OK", which resumes startup; the
                // other button marks the app to finish.
                if (await DisplayAlert(Properties.Resources.Network, Properties.Resources.CheckNetworkMsg, "OK", Properties.Resources.DisposeApplication)) {
                    // 続行選択
                    ViewModel.CanProceedSplashProcess = true;
                }
                else {
                    // 終了選択
                    ViewModel.FinishApplication = true;
                }
            });
        };

        ViewModel.ShowCheckNetworkSlowWarnigWindow += () => {
            ViewModel.CanProceedSplashProcess = false;
            Dispatcher.DispatchAsync(async () => {
                // This alert has only one button, so closing it always leads to FinishApplication
                // being set.
                await DisplayAlert(Properties.Resources.Network, Properties.Resources.CheckNetworkSlowMsg, Properties.Resources.DisposeApplication);
                ViewModel.FinishApplication = true;
            });
        };

        ViewModel.ShowMainWindow += () =>Dispatcher.DispatchAsync(async () => {
            await Shell.Current.GoToAsync("//MainPage");
        });
        // Exits only when FinishApplication is already true; otherwise this event does nothing.
        ViewModel.CloseWindow += () => Dispatcher.DispatchAsync(() => {
            if (ViewModel.FinishApplication) {
                Environment.Exit(0);
            }
        });
    }

    /// <summary>
    /// The handlers attached in the constructor must exist before the view model starts, and
    /// constructing the page ensures they do.
    /// </summary>
    public void Initialize()
    {
        ViewModel.Initialize();

    }

    void ContentPage_Loaded(object? sender, EventArgs e)
    {
        var densityValue = DeviceDisplay.MainDisplayInfo.Density;
        // With densityValue set to 1, the minimum and maximum sizes are equal, which fixes the
        // window at 750 by 500.
        densityValue = 1;
        Window.MinimumWidth = 750 / densityValue;
        Window.MaximumWidth = 750 / densityValue;
        Window.MinimumHeight = 500 / densityValue;
        Window.MaximumHeight = 500 / densityValue;
    }
}

/// <summary>
/// Label styled as an underlined blue link that opens Url through the system launcher when tapped.
/// </summary>
public class HyperlinkLabel : Label {
    public static readonly BindableProperty UrlProperty = BindableProperty.Create(nameof(Url), typeof(string), typeof(HyperlinkLabel));

    public string Url {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    /// <summary>
    /// The tap command reads Url when the tap happens. So a Url assigned after construction, as in
    /// the popup's object initializers, is the address that gets opened.
    /// </summary>
    public HyperlinkLabel()
    {
        // ハイパーリンクの見た目に設定
        TextDecorations = TextDecorations.Underline;
        TextColor = Colors.Blue;

        // タップイベントを追加
        GestureRecognizers.Add(new TapGestureRecognizer {
            Command = new Command(async () => await Launcher.OpenAsync(Url))
        });
    }
}
