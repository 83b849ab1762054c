using System.Collections.Concurrent;
using MauiHost;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// The app, started once as the host starts it, against the stand-ins, with no one signed in.
    /// </summary>
    public sealed class AppFixture
    {
        public readonly string AppData = Path.Combine(Path.GetTempPath(), "connecthub-tests", Guid.NewGuid().ToString("N"));
        public readonly ConcurrentQueue<string> Log = new();
        public readonly Window Window;

        public AppFixture()
        {
            _ = CloudStandInTests.CloudUrl;
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Host.Logged += Log.Enqueue;
            Window = Host.Start();
        }

        public Page CurrentPage => Window.Navigation.ModalStack.LastOrDefault() ?? (Window.Page as Shell)?.CurrentPage;

        /// <summary>
        /// Goes to the shell's page as the app does and gives its view model.
        /// </summary>
        public async Task<T> Show<T>(string route) where T : class
        {
            // Popups the app left open (the auto-found devices, say) are closed as a user would.
            await Window.Dispatcher.DispatchAsync(() =>
            {
                foreach (var popup in Window.Navigation.ModalStack.OfType<ContentPage>().Select(p => p.Content).OfType<CommunityToolkit.Maui.Views.Popup>().ToList())
                {
                    popup.Close();
                }
            });
            await Window.Dispatcher.DispatchAsync(() => Shell.Current.GoToAsync(route));
            return await WaitFor(() => CurrentPage?.BindingContext as T, vm => vm != null);
        }

        public async Task<T> WaitFor<T>(Func<T> value, Func<T, bool> done, int seconds = 20)
        {
            T current = value();
            for (int i = 0; i < seconds * 10 && !done(current); i++)
            {
                await Task.Delay(100);
                current = await Window.Dispatcher.DispatchAsync(value);
            }
            return current;
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    [Collection("App")]
    public class AppStartTests
    {
        private readonly AppFixture _app;

        public AppStartTests(AppFixture app) => _app = app;

        [Fact]
        public async Task AppStartsToTheSplashWhichStopsAtTheSignInAndShowsTheWelcomePage()
        {
            await _app.WaitFor(() => _app.Log.Any(l => l.StartsWith("[page] WelcomePage")), done => done);
            // The splash raises the welcome page only when no one is signed in.
            Assert.Contains(_app.Log, l => l.StartsWith("[page] SplashContent"));
            var welcome = _app.Log.First(l => l.StartsWith("[page] WelcomePage"));
            Assert.Contains($"[{BrivaVo.ConnectHub3.Maui.Properties.Resources.SignIn}]", welcome);
            Assert.Contains("Ver. 3.0.", welcome);
        }
    }
}
