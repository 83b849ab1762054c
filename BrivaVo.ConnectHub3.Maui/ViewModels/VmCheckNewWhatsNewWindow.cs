/*
 * Backs a popup that asks whether to view the What's new page. The yes command closes the popup
 * and checks connectivity through a client built on a resolved address. When online, it opens the
 * page in the browser, downloads the same page, hashes its text and stores that hash in
 * preferences under "WhatsNewHash". UpdateContentsSize divides fixed base sizes by a display
 * density so the bound layout values scale, and cancel only closes the popup.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

/// <summary>
/// What's new確認WindowのViewModelクラス。
/// </summary>
public partial class VmCheckNewWhatsNewWindow : ViewModel
{
    /// <summary>
    /// What's newページのURL。
    /// </summary>
    public string WhatsNewUrl { get; set; }

    /// <summary>
    /// OKボタンの色。
    /// </summary>
    [ObservableProperty]
    private object _okButtonColor = "#4472C4";

    /// <summary>
    /// キャンセルボタンの色。
    /// </summary>
    [ObservableProperty]
    private object _cancelButtonColor = Colors.Gray;

    /// <summary>
    /// 3Lサイズ。
    /// </summary>
    [ObservableProperty]
    private double _size3L = 50.0;

    /// <summary>
    /// LLサイズ。
    /// </summary>
    [ObservableProperty]
    private double _sizeLL = 40.0;

    /// <summary>
    /// Lサイズ。
    /// </summary>
    [ObservableProperty]
    private double _sizeL = 30.0;

    /// <summary>
    /// Mサイズ。
    /// </summary>
    [ObservableProperty]
    private double _sizeM = 20.0;

    /// <summary>
    /// Sサイズ。
    /// </summary>
    [ObservableProperty]
    private double _sizeS = 10.0;

    /// <summary>
    /// ボタンの高さ。
    /// </summary>
    [ObservableProperty]
    private double _buttonHeight = 30.0;

    /// <summary>
    /// ボタンの横幅。
    /// </summary>
    [ObservableProperty]
    private double _buttonWidth = 150.0;

    /// <summary>
    /// ボタンのフォントサイズ。
    /// </summary>
    [ObservableProperty]
    private double _buttonFontSize = 18.0;

    /// <summary>
    /// 説明エリアの高さ。
    /// </summary>
    [ObservableProperty]
    private double _descriptionAreaHeight = 100.0;

    /// <summary>
    /// 説明エリアの横幅。
    /// </summary>
    [ObservableProperty]
    private double _descriptionAreaWidth = 550.0;

    /// <summary>
    /// 間隔1。
    /// </summary>
    [ObservableProperty]
    private Thickness _margin1 = new Thickness(0.0, 20.0, 0.0, 0.0);

    /// <summary>
    /// What's new確認Window ViewModelコンストラクタ。
    /// </summary>
    /// <param name="whatsNewUrl">What's newページのURL。</param>
    public VmCheckNewWhatsNewWindow(string whatsNewUrl)
    {
        // Stored for the yes command, which both opens this URL in the browser and downloads it
        // for hashing.
        WhatsNewUrl = whatsNewUrl;
    }

    /// <summary>
    /// はいボタンクリック。
    /// </summary>
    /// <param name="popup">ポップアップ。</param>
    [RelayCommand]
    public async Task YesClicked(Popup popup)
    {
        // Closes the dialog before any network work, so it is not left on screen while the checks
        // and the browser launch run.
        popup.Close();

        // Waits 100 ms after closing before the connectivity check and the browser launch begin.
        await Task.Delay(100);

        // ネットワーク接続確認
        using var client = new HttpClient() 
        { 
            BaseAddress = new Uri(CloudAddress.Resolve("https://clients3.google.com/generate_204")) 
        };

        // When offline, nothing further happens: no browser is opened and no hash is stored.
        bool isOnline = await Network.IsConnectedNetwork(client);

        if (isOnline)
        {
            // Any exception from opening the browser, downloading or saving is caught and ignored,
            // so the command completes quietly; a failure before the save leaves the stored hash
            // unchanged.
            try
            {
                // What's Newページを表示
                await Browser.Default.OpenAsync(WhatsNewUrl);
                
                // What's newを最後に読んだ時のハッシュを取得
                string hash = Preferences.Default.Get("WhatsNewHash", string.Empty);

                // ブラウザ表示後にサーバから最新のハッシュを取得
                using (HttpClient httpClient = new HttpClient())
                {
                    // A download that takes longer than 10 seconds throws, and the catch below
                    // absorbs it.
                    httpClient.Timeout = TimeSpan.FromSeconds(10.0);
                    string contents = await httpClient.GetStringAsync(WhatsNewUrl);
                    // The hash of the freshly fetched page text replaces the value read from
                    // preferences, so the saved hash reflects the page as it is now.
                    hash = Utility.HashGenerator.GenerateHash(contents);
                }

                // What's newを最後に読んだ時のハッシュを保存
                Preferences.Default.Set("WhatsNewHash", hash);
            }
            catch { }
        }
    }

    /// <summary>
    /// コンテンツサイズの更新。
    /// </summary>
    public void UpdateContentsSize(double density)
    {
        // Each value is its base default divided by density; for example, density 2.0 turns 50
        // into 25 and 550 into 275, while a density of 0 would give infinite sizes.
        Size3L = 50.0 / density;
        SizeLL = 40.0 / density;
        SizeL = 30.0 / density;
        SizeM = 20.0 / density;
        SizeS = 10.0 / density;

        ButtonHeight = 30.0 / density;
        ButtonWidth = 150.0 / density;
        ButtonFontSize = 18.0 / density;

        DescriptionAreaHeight = (100.0 / density);
        DescriptionAreaWidth = (550.0 / density);      

        // Reads the already updated SizeM, so this line must stay after SizeM is set; at density
        // 2.0 the top margin becomes 10.
        Margin1 = new Thickness(0.0, SizeM, 0.0, 0.0);
    }

    /// <summary>
    /// キャンセルボタンクリック。
    /// </summary>
    /// <param name="popup">ポップアップ。</param>
    [RelayCommand]
    public void CancelClicked(Popup popup)
    {
        // Only closes the popup, with no network or preference work.
        popup.Close();
    }
}
