/*
 * Runs the software update popup in two modes, chosen by Initialize. When the scheduler reports
 * newer plug-ins, Execute updates them and then raises ShowRebootWarningWindow. Otherwise, if the
 * cloud's latest version is newer than the running one, Execute downloads the installer and asks
 * the system to open it. Initialize must run before Execute, because it sets _isPluginUpdate and
 * words the buttons. During either job the popup can't be dismissed and Execute is disabled; a
 * failure or a cancel turns them back on and keeps the window open.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Software update window: downloads the latest hub installer, or, when the printer plug-ins
    /// are out of date, updates them and asks for the restart that loads them.
    /// </summary>
    public partial class VmCheckUpdateWindow : ViewModel
    {
        /// <summary>
        /// Called from Close after the popup closes, both on Cancel and after a finished job; it
        /// may be null.
        /// </summary>
        private readonly Action _notifyClosedWindow;

        /// <summary>
        /// Set by Initialize when the plug-ins are out of date: Execute updates them instead of
        /// downloading the installer.
        /// </summary>
        private bool _isPluginUpdate;

        /// <summary>
        /// Set only while DownloadInstaller runs and cleared in its finally; Cancel and
        /// DownloadCancel cancel it when present and otherwise do nothing to it.
        /// </summary>
        private CancellationTokenSource _downloadCancellation;

        /// <summary>
        /// Raised after the plug-ins were updated and this window closed: the owner shows
        /// RebootWarningWindow.
        /// </summary>
        public event Action ShowRebootWarningWindow;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private string _latestVersion = string.Empty;

        [ObservableProperty]
        private string _currentVersion = string.Empty;

        [ObservableProperty]
        private bool _isVisibleLatestVersion;

        [ObservableProperty]
        private bool _isVisibleCurrentVersion;

        [ObservableProperty]
        private string _executeButtonStr = string.Empty;

        [ObservableProperty]
        private bool _isEnabledExecuteButton = true;

        [ObservableProperty]
        private bool _isEnabledCancelButton = true;

        [ObservableProperty]
        private bool _canBeDismissedPopup = true;

        [ObservableProperty]
        private bool _isVisibleProgressBar;

        /// <summary>
        /// 0 to 1, as the ProgressBar takes it.
        /// </summary>
        [ObservableProperty]
        private double _progressValue;

        [ObservableProperty]
        private string _progressText = string.Empty;

        [ObservableProperty]
        private object _executeButtonColor = "#4472C4";

        [ObservableProperty]
        private object _cancelButtonColor = Colors.Gray;

        [ObservableProperty]
        private object _downloadCancelButtonColor = Colors.Transparent;

        [ObservableProperty]
        private double _sizeLL = 40.0;

        [ObservableProperty]
        private double _sizeL = 30.0;

        [ObservableProperty]
        private double _sizeM = 20.0;

        [ObservableProperty]
        private double _sizeS = 10.0;

        [ObservableProperty]
        private double _buttonHeight = 30.0;

        [ObservableProperty]
        private double _buttonWidth = 150.0;

        [ObservableProperty]
        private double _buttonFontSize = 18.0;

        [ObservableProperty]
        private double _descriptionAreaHeight = 180.0;

        [ObservableProperty]
        private double _descriptionAreaWidth = 550.0;

        [ObservableProperty]
        private double _progressBarWidth = 550.0;

        [ObservableProperty]
        private Thickness _margin1 = new Thickness(0.0, 20.0, 0.0, 0.0);

        [ObservableProperty]
        private Thickness _margin2 = new Thickness(0.0, 10.0, 0.0, 0.0);

        [ObservableProperty]
        private Thickness _margin3 = new Thickness(0.0);

        [ObservableProperty]
        private Thickness _margin4 = new Thickness(0.0, 10.0, 0.0, 0.0);

        [ObservableProperty]
        private Thickness _margin5 = new Thickness(0.0);

        /// <summary>
        /// notifyClosedWindow runs whenever this window closes itself.
        /// </summary>
        public VmCheckUpdateWindow(Action notifyClosedWindow)
        {
            _notifyClosedWindow = notifyClosedWindow;
        }

        /// <summary>
        /// Reads what the scheduler and the version check last found and words the window for it.
        /// </summary>
        public void Initialize()
        {
            CurrentVersion = string.Format(Resources.CheckUpdateWindow_CurrentVersion, $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}");
            LatestVersion = string.Format(Resources.CheckUpdateWindow_LatestVersion, ConnectHubVersionChecker.ConnectHubLatestVersion);
            // Clears what an earlier download left behind, so a repeated Initialize starts from a
            // clean window.
            IsVisibleProgressBar = false;
            ProgressValue = 0.0;
            ProgressText = string.Empty;
            IsEnabledCancelButton = true;
            CanBeDismissedPopup = true;

            // The plug-in update takes precedence: when both the plug-ins and the hub are out of
            // date, the window offers the plug-in update and hides both version lines.
            _isPluginUpdate = DIContainer.EventSchedulerInstance().IsExistsLatestDllVersion;
            if (_isPluginUpdate)
            {
                Description = Resources.CheckUpdateWindow_PluginUpdateMsg;
                ExecuteButtonStr = Resources.CheckUpdateWindow_Update;
                IsVisibleLatestVersion = false;
                IsVisibleCurrentVersion = false;
                IsEnabledExecuteButton = true;
            }
            else if (IsNewer(ConnectHubVersionChecker.ConnectHubLatestVersion, AppVersion))
            {
                Description = Resources.CheckUpdateWindow_NewVersionMsg;
                ExecuteButtonStr = Resources.CheckUpdateWindow_Download;
                IsVisibleLatestVersion = true;
                IsVisibleCurrentVersion = true;
                IsEnabledExecuteButton = true;
            }
            else
            {
                // The hub is up to date, or the cloud version could not be parsed: the Download
                // button is shown but disabled.
                Description = Resources.CheckUpdateWindow_UpToDateMsg;
                ExecuteButtonStr = Resources.CheckUpdateWindow_Download;
                IsVisibleLatestVersion = false;
                IsVisibleCurrentVersion = true;
                IsEnabledExecuteButton = false;
            }
        }

        /// <summary>
        /// Compared on major, minor and build, so "3.1.0" from the cloud is newer than 3.0.0.0.
        /// </summary>
        private static bool IsNewer(string latest, Version current)
        {
            // An empty or malformed version from the cloud counts as not newer, so no download is
            // offered.
            if (!Version.TryParse(latest, out var version))
            {
                return false;
            }
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0)) > new Version(current.Major, current.Minor, Math.Max(current.Build, 0));
        }

        [RelayCommand]
        private async Task Execute(Popup popup)
        {
            // The mode fixed by the last Initialize decides; the popup is used only to close the
            // window.
            if (_isPluginUpdate)
            {
                await UpdatePlugins(popup);
            }
            else
            {
                await DownloadInstaller(popup);
            }
        }

        [RelayCommand]
        private void Cancel(Popup popup)
        {
            // Cancelling a running download stops its read loop before the window closes; with
            // nothing running, this only closes.
            _downloadCancellation?.Cancel();
            Close(popup);
        }

        [RelayCommand]
        private void DownloadCancel()
        {
            // Stops the download but keeps the window open; DownloadInstaller's catch then shows
            // the canceled message and enables Execute again.
            _downloadCancellation?.Cancel();
        }

        private void Close(Popup popup)
        {
            popup?.Close();
            _notifyClosedWindow?.Invoke();
        }

        /// <summary>
        /// Brings the default and the series plug-ins up to date; they are loaded at the next start.
        /// </summary>
        private async Task UpdatePlugins(Popup popup)
        {
            // Cancel is locked as well, because the plug-in update uses no cancellation source and
            // can't be stopped.
            IsEnabledExecuteButton = false;
            IsEnabledCancelButton = false;
            CanBeDismissedPopup = false;
            Description = Resources.CheckUpdateWindow_UpdatingMsg;

            // Starts true and is ANDed with each step that runs, so any step that returns false
            // fails the whole update. When neither check finds an update, it stays true and the
            // window still closes and asks for the restart.
            bool updated = true;
            try
            {
                var dllManager = DIContainer.DLLManagerInstance();
                if (await dllManager.CheckDefaultDllUpdate())
                {
                    updated &= await dllManager.SyncDefaultDlls();
                }
                if (await dllManager.CheckSeriesDllUpdate())
                {
                    // The list is passed as a new set, so duplicate names collapse to one.
                    updated &= await dllManager.UpdateDlls(new HashSet<string>(dllManager.processDllList));
                }
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Failed to update the plug-ins: {ex.Message}");
                // An exception in any step counts as a failure, like a false result; steps already
                // done are not rolled back.
                updated = false;
            }

            // On failure the window stays open with its buttons enabled again, and Execute retries
            // the whole plug-in update.
            if (!updated)
            {
                Description = Resources.CheckUpdateWindow_UpdateFailedMsg;
                IsEnabledExecuteButton = true;
                IsEnabledCancelButton = true;
                CanBeDismissedPopup = true;
                return;
            }
            // What the next daily check would find: the plug-ins on disk are the latest.
            DIContainer.EventSchedulerInstance().IsExistsLatestDllVersion = false;
            // Close runs before the event, so the restart window follows only after this popup and
            // its callback are done.
            Close(popup);
            ShowRebootWarningWindow?.Invoke();
        }

        /// <summary>
        /// Streams the installer into the user's Downloads folder (the temp folder where there is
        /// none), then hands it to the system to open.
        /// </summary>
        private async Task DownloadInstaller(Popup popup)
        {
            var cancellation = new CancellationTokenSource();
            // The loop and the catch use the local source, so the field that finally clears
            // doesn't affect them.
            _downloadCancellation = cancellation;
            IsEnabledExecuteButton = false;
            CanBeDismissedPopup = false;
            IsVisibleProgressBar = true;
            ProgressValue = 0.0;
            ProgressText = string.Empty;

            var url = ConnectHubVersionChecker.ConnectHubInstallerUrl;
            // The file name is the last segment of the URL path, unescaped:
            // "/files/Hub%20Setup.pkg" gives "Hub Setup.pkg". A path ending in "/" gives an empty
            // name, and the fixed name is used instead.
            var fileName = Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath));
            var path = Path.Combine(DownloadFolder(), string.IsNullOrEmpty(fileName) ? "BrivaVoConnectHubInstaller" : fileName);
            // Written under another name first, so a broken download never looks like an installer.
            var partialPath = path + ".download";
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // chunks below with progress shown, rather than buffered whole first.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation.Token))
                {
                    // A non-success status throws into the catch, which shows the failed message.
                    response.EnsureSuccessStatusCode();
                    // Null when the server sends no length; ShowProgress then shows only the
                    // megabytes received.
                    long? length = response.Content.Headers.ContentLength;
                    await using (var source = await response.Content.ReadAsStreamAsync(cancellation.Token))
                    await using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, cancellation.Token)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), cancellation.Token);
                            received += read;
                            ShowProgress(received, length);
                        }
                        // Passing the bytes received as the total fills the bar even when the
                        // length was unknown or wrong; an empty body shows "0.0 MB".
                        ShowProgress(received, received);
                    }
                }
                // The file is renamed only after the stream ended without error, replacing any
                // earlier file of the same name.
                File.Move(partialPath, path, true);
            }
            catch (Exception ex)
            {
                // A cancel shows the canceled message and isn't logged; any other error is logged
                // and shows the failed message.
                bool canceled = cancellation.IsCancellationRequested;
                if (!canceled)
                {
                    Log.logger.Error($"Failed to download the installer from {url}: {ex.Message}");
                }
                // The partial file is removed on any failure; an error while deleting it is
                // ignored, so the window is still restored.
                try { File.Delete(partialPath); } catch { }
                Description = canceled ? Resources.CheckUpdateWindow_DownloadCanceledMsg : Resources.CheckUpdateWindow_DownloadFailedMsg;
                IsVisibleProgressBar = false;
                IsEnabledExecuteButton = true;
                CanBeDismissedPopup = true;
                return;
            }
            finally
            {
                // Runs on success and on failure, so a later Cancel has no download to cancel.
                _downloadCancellation = null;
            }

            try
            {
                // If the system can't open the installer, the error is only logged; the window
                // still closes and the file stays in the folder.
                await Launcher.Default.OpenAsync(new OpenFileRequest(Resources.CheckUpdateWindow_Title, new ReadOnlyFile(path)));
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Failed to open the installer {path}: {ex.Message}");
            }
            Close(popup);
        }

        private void ShowProgress(long received, long? length)
        {
            // For example, 52428800 of 104857600 bytes gives ProgressValue 0.5 and "50.0 / 100.0
            // MB (50%)". Math.Min holds the bar at 1 if more arrives than the header said.
            if (length is long total && total > 0)
            {
                ProgressValue = Math.Min(1.0, (double)received / total);
                ProgressText = $"{received / 1048576.0:0.0} / {total / 1048576.0:0.0} MB ({(int)(ProgressValue * 100)}%)";
            }
            else
            {
                // With an unknown or zero length, ProgressValue stays at the 0 set when the
                // download started.
                ProgressText = $"{received / 1048576.0:0.0} MB";
            }
        }

        private static string DownloadFolder()
        {
            // An empty profile path or a missing Downloads folder falls back to the system temp
            // folder.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloads = string.IsNullOrEmpty(profile) ? string.Empty : Path.Combine(profile, "Downloads");
            return Directory.Exists(downloads) ? downloads : Path.GetTempPath();
        }
    }
}
