/*
 * Runs the start-up sequence on a thread-pool task, and the events below are raised from it, not
 * from the UI thread. RunSplashProcess follows the scheduler's SplashStage to show progress,
 * checks the network once, then calls SplashProcess until it succeeds, pausing at each stopping
 * stage on a window raised through an event. A pause ends when the view sets
 * CanProceedSplashProcess back to true, or sets FinishApplication, which raises CloseWindow and
 * ends the sequence. A missing sign-in hands over to the welcome page instead; success starts the
 * IoT hub in online mode and raises ShowMainWindow.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using Microsoft.Extensions.DependencyInjection;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Splash screen: checks the network, runs the start-up sequence and tells the view which
    /// window comes next.
    /// </summary>
    public partial class VmSplashContent : ViewModel
    {
        public event Action ShowWelcomeWindow;
        public event Action ShowCertificateWarnigWindow;
        public event Action ShowCheckNetworkWindow;
        public event Action ShowCheckNetworkSlowWarnigWindow;
        public event Action ShowMainWindow;
        public event Action CloseWindow;

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private string _version = string.Empty;

        [ObservableProperty]
        private double _sizeS = 15.0;

        [ObservableProperty]
        private double _sizeLL = 60.0;

        [ObservableProperty]
        private double _size3L = 30.0;

        [ObservableProperty]
        private double _rDGCLogoHeight = 120.0;

        [ObservableProperty]
        private double _rDGLogoHeight = 40.0;

        [ObservableProperty]
        private double _margin = 10.0;

        /// <summary>
        /// Cleared while a window the view shows waits for the user; the sequence goes on when it
        /// is set again.
        /// </summary>
        public bool CanProceedSplashProcess { get; set; } = true;

        private bool _finishApplication;
        /// <summary>
        /// Set when the user chooses to end the app; the view then closes it.
        /// </summary>
        public bool FinishApplication
        {
            get => _finishApplication;
            set
            {
                _finishApplication = value;
                // Only true raises CloseWindow; setting false changes nothing else.
                if (value)
                {
                    CloseWindow?.Invoke();
                }
            }
        }

        public VmSplashContent()
        {
            // With Major 3, Minor 1 and Build 4 this reads "Ver. 3.1.4"; no further part of the
            // version is shown.
            Version = $"Ver. {AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";
        }

        public void Initialize()
        {
            // Initialize returns at once; errors in the task are logged by RunSplashProcess's
            // catch instead of being lost.
            _ = Task.Run(RunSplashProcess);
        }

        private async Task RunSplashProcess()
        {
            var scheduler = DIContainer.EventSchedulerInstance();
            // Kept in a local so the same delegate can be removed in finally, whichever way the
            // sequence ends.
            PropertyChangedEventHandler stageChanged = (s, e) =>
            {
                if (e.PropertyName == nameof(EventScheduler.SplashStage))
                {
                    ShowStage(scheduler.SplashStage);
                }
            };
            scheduler.PropertyChanged += stageChanged;
            try
            {
                // The handler reports only changes, so the stage that is current at subscription
                // is shown here once.
                ShowStage(scheduler.SplashStage);
                var client = DIContainer.Services.GetRequiredService<IHttpClientFactory>().CreateClient("CheckConnection");
                bool online = await Network.IsConnectedNetwork(client);
                // When the user goes on while offline, online stays false and the sequence runs
                // offline; the network is not checked again.
                if (!online && !await WaitForUser(ShowCheckNetworkWindow))
                {
                    return;
                }

                // Each false result means the scheduler stopped at the stage read below; after the
                // user lets it go on, SplashProcess is called again with the same online value.
                while (!await scheduler.SplashProcess(online))
                {
                    switch (scheduler.SplashStage)
                    {
                        case EventScheduler.SplashProcessStage.NO_SIGNIN:
                            // The welcome page signs in and goes on from there.
                            CanProceedSplashProcess = false;
                            ShowWelcomeWindow?.Invoke();
                            // Returning here still runs finally, so later stage changes no longer
                            // update this view's message.
                            return;
                        case EventScheduler.SplashProcessStage.NO_CERTIFICATE:
                            if (!await WaitForUser(ShowCertificateWarnigWindow))
                            {
                                return;
                            }
                            break;
                        // Any other stopping stage is treated as a slow network and gets that
                        // warning.
                        default:
                            if (!await WaitForUser(ShowCheckNetworkSlowWarnigWindow))
                            {
                                return;
                            }
                            break;
                    }
                }
                // Decided by the scheduler's OnlineMode, not by the local online flag.
                if (scheduler.OnlineMode)
                {
                    DIContainer.IoTHubDevicesInstance().InitializeIoTHub();
                }
                ShowMainWindow?.Invoke();
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Splash failed: {ex}");
            }
            finally
            {
                scheduler.PropertyChanged -= stageChanged;
            }
        }

        /// <summary>
        /// Shows a window through the event and waits until the user lets the sequence go on
        /// (true) or ends the app (false).
        /// </summary>
        private async Task<bool> WaitForUser(Action show)
        {
            // Cleared before the window is shown, so a handler that sets it back to true at once
            // is not overwritten.
            CanProceedSplashProcess = false;
            show?.Invoke();
            while (!CanProceedSplashProcess && !FinishApplication)
            {
                await Task.Delay(100);
            }
            // When both flags are set, ending the app wins.
            return !FinishApplication;
        }

        private void ShowStage(EventScheduler.SplashProcessStage stage)
        {
            // For example, NO_CERTIFICATE becomes "no certificate" and then the message "No
            // certificate...".
            var words = stage.ToString().ToLowerInvariant().Replace('_', ' ');
            Message = char.ToUpperInvariant(words[0]) + words[1..] + "...";
            Log.logger.Info($"Splash: {stage}");
        }
    }
}
