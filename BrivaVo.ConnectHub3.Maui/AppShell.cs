/*
 * Builds the shell's three routes with the flyout off: the splash first, then the welcome page,
 * then the main page. Each page is made when the shell first needs it, and the splash and main
 * page get their Initialize call on their first Appearing rather than in the template.
 */
using BrivaVo.ConnectHub3.Maui.Views;

namespace BrivaVo.ConnectHub3.Maui;

/// <summary>
/// The splash first; each page starts its work the first time it appears.
/// </summary>
public class AppShell : Shell
{
  public AppShell()
  {
    FlyoutBehavior = FlyoutBehavior.Disabled;
    Items.Add(new ShellContent { Route = "SplashContent", ContentTemplate = new DataTemplate(() => OnFirstAppearing(new SplashContent(), page => page.Initialize())) });
    Items.Add(new ShellContent { Route = "WelcomePage", ContentTemplate = new DataTemplate(() => new WelcomePage()) });
    Items.Add(new ShellContent { Route = "MainPage", ContentTemplate = new DataTemplate(() => OnFirstAppearing(new MainPage(), page => page.Initialize())) });
  }

  static T OnFirstAppearing<T>(T page, Action<T> start) where T : Page
  {
    EventHandler handler = null;
    handler = (s, e) =>
    {
      // The handler removes itself before calling start, so a page that appears again later never
      // runs start a second time.
      page.Appearing -= handler;
      start(page);
    };
    page.Appearing += handler;
    return page;
  }
}
