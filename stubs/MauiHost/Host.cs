// Stand-in for MAUI's platform layer (not available here): a short program that does the host's
// part and no more. It builds the app, gives MAUI a UI thread and the Essentials services the app
// calls, creates the app's window, shows each page the shell navigates to, and logs each page,
// alert and popup that would be on screen. Lines typed on the console stand for the user's hand:
// "1"/"2" answer an open alert, "type <entry name> <text>", "tap <button text>", "check <n>" (the
// n-th check box), "show". It runs
// until the app quits.
using System.Collections.Concurrent;
using System.Reflection;
using BrivaVo.ConnectHub3.Maui;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public static class Host
{
  public static event Action<string> Logged;

  /// <summary>
  /// Answers an alert the way a user would: null leaves it open until a console line answers it.
  /// </summary>
  public static Func<AlertArguments, bool?> AnswerAlert = alert => null;

  private static readonly ConcurrentQueue<AlertArguments> OpenAlerts = new();

  public static Window Window { get; private set; }

  public static void Log(string line)
  {
    Console.WriteLine(line);
    Logged?.Invoke(line);
  }

  public static int Main(string[] args)
  {
    Start();
    string line;
    while ((line = Console.ReadLine()) != null)
    {
      Input(line.Trim());
    }
    Thread.Sleep(Timeout.Infinite);
    return 0;
  }

  /// <summary>
  /// One console line: an answer to the open alert, or an action on the page on top.
  /// </summary>
  private static void Input(string line)
  {
    if ((line == "1" || line == "2") && OpenAlerts.TryDequeue(out var alert))
    {
      alert.SetResult(line == "1" && alert.Accept != null);
      return;
    }
    var words = line.Split(' ', 3);
    Window.Dispatcher.Dispatch(() =>
    {
      var page = Window.Navigation.ModalStack.LastOrDefault() ?? (Window.Page as Shell)?.CurrentPage;
      var shown = page?.GetVisualTreeDescendants().OfType<VisualElement>().Where(IsShown).ToList() ?? new();
      switch (words[0])
      {
        case "show":
          Log(Describe(page));
          break;
        case "type" when words.Length == 3:
          if (shown.Select(e => e.FindByName(words[1])).OfType<InputView>().FirstOrDefault() is InputView entry)
          {
            entry.Text = words[2];
          }
          else
          {
            Log($"[host] no entry named {words[1]}");
          }
          break;
        case "tap" when words.Length >= 2:
          var text = line.Substring(4).Trim();
          if (shown.OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsEnabled) is Button button)
          {
            // As a click does: its command runs and Clicked is raised.
            ((IButtonController)button).SendClicked();
          }
          else
          {
            Log($"[host] no button {text}");
          }
          break;
        case "check" when words.Length == 2 && int.TryParse(words[1], out var n):
          if (shown.OfType<CheckBox>().Where(c => c.IsEnabled).ElementAtOrDefault(n - 1) is CheckBox box)
          {
            box.IsChecked = !box.IsChecked;
          }
          else
          {
            Log($"[host] no check box {n}");
          }
          break;
        default:
          Log("[host] 1 | 2 | show | type <entry name> <text> | tap <button text> | check <n>");
          break;
      }
    });
  }

  private static bool IsShown(Element element)
  {
    for (var e = element; e != null && e is not Page; e = e.Parent)
    {
      if (e is VisualElement visual && !visual.IsVisible)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// What a person would see: the texts, [buttons] and &lt;entries&gt; that are visible.
  /// </summary>
  private static string Describe(Page page)
  {
    var parts = page?.GetVisualTreeDescendants().OfType<VisualElement>().Where(IsShown).Select(e => e switch
    {
      Label label => label.Text,
      Button button => $"[{button.Text}]",
      InputView input => $"<{input.Text}>",
      CheckBox box => box.IsChecked ? "[x]" : "[ ]",
      _ => null,
    }).Where(t => !string.IsNullOrEmpty(t)) ?? Enumerable.Empty<string>();
    var name = (page as ContentPage)?.Content is CommunityToolkit.Maui.Views.Popup popup ? popup.GetType().Name : page?.GetType().Name;
    return $"{name}: {string.Join(" | ", parts)}";
  }

  /// <summary>
  /// Starts the app on the host's UI thread and returns its window.
  /// </summary>
  public static Window Start()
  {
    var dispatcher = new HostDispatcher();
    DispatcherProvider.SetCurrent(dispatcher);
    Essentials.Install(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect", "preferences.json"));

    var started = new TaskCompletionSource<Window>();
    dispatcher.Dispatch(() =>
    {
      var mauiApp = MauiProgram.CreateMauiApp();
      var context = new MauiContext(mauiApp.Services);
      var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
      app.ModalPushed += (s, e) => ShowModal(e.Modal, context);
      app.ModalPopped += (s, e) => Log($"[popup closed] {e.Modal.GetType().Name}");

      Window = (Window)((IApplication)app).CreateWindow(null);
      Window.Handler = new HostHandler(context);
      // The window's page is shown, as a platform shows it: alerts raised on it (the views'
      // Application.MainPage) wait for that, and its showing renews the window's alert
      // subscription, so it comes first.
      Window.Page.Handler = new HostHandler(context);
      SubscribeAlerts(Window);
      ((IWindow)Window).Created();
      ((IWindow)Window).Activated();
      if (Window.Page is Shell shell)
      {
        shell.PropertyChanged += (s, e) =>
        {
          if (e.PropertyName == nameof(Shell.CurrentItem) || e.PropertyName == nameof(Shell.CurrentState))
          {
            ShowCurrent(shell, context);
          }
        };
        ShowCurrent(shell, context);
      }
      started.SetResult(Window);
    });
    return started.Task.GetAwaiter().GetResult();
  }

  /// <summary>
  /// The shell creates a page only when a platform shows it: the host does that for the page the
  /// shell is on.
  /// </summary>
  private static void ShowCurrent(Shell shell, IMauiContext context)
  {
    var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
    if (content == null)
    {
      return;
    }
    var page = ((IShellContentController)content).GetOrCreateContent();
    if (page.Handler != null)
    {
      return;
    }
    page.Handler = new HostHandler(context);
    Log($"[page] {Describe(page)}");
    ((IPageController)page).SendAppearing();
  }

  private static void ShowModal(Page page, IMauiContext context)
  {
    page.Handler ??= new HostHandler(context);
    Log($"[popup] {Describe(page)}");
    ((IPageController)page).SendAppearing();
  }

  /// <summary>
  /// MAUI hands alerts to a subscription that only its platforms provide; the host gives it one
  /// that logs them.
  /// </summary>
  private static void SubscribeAlerts(Window window)
  {
    const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    var manager = typeof(Window).GetProperty("AlertManager", flags).GetValue(window);
    var subscription = typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription");
    var proxy = typeof(DispatchProxy).GetMethods().First(m => m.Name == nameof(DispatchProxy.Create) && m.IsGenericMethod)
      .MakeGenericMethod(subscription, typeof(AlertLog)).Invoke(null, null);
    manager.GetType().GetField("_subscription", flags).SetValue(manager, proxy);
  }

  public class AlertLog : DispatchProxy
  {
    protected override object Invoke(MethodInfo method, object[] args)
    {
      switch (args?.ElementAtOrDefault(1))
      {
        case AlertArguments alert:
          Log($"[alert] {alert.Title}: {alert.Message} [{string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
          Log(alert.Accept == null ? "  (1 closes it)" : $"  (1 = {alert.Accept}, 2 = {alert.Cancel})");
          _ = Task.Run(() =>
          {
            if (AnswerAlert(alert) is bool answer)
            {
              alert.SetResult(answer);
            }
            else
            {
              OpenAlerts.Enqueue(alert);
            }
          });
          break;
        case ActionSheetArguments sheet:
          Log($"[action sheet] {sheet.Title}: {string.Join(" / ", sheet.Buttons)}");
          break;
        case PromptArguments prompt:
          Log($"[prompt] {prompt.Title}: {prompt.Message}");
          break;
      }
      return null;
    }
  }

  /// <summary>
  /// A handler with no platform view behind it: it lets MAUI treat the element as shown.
  /// </summary>
  private sealed class HostHandler : IViewHandler, IWindowHandler
  {
    public HostHandler(IMauiContext context) => MauiContext = context;
    public IMauiContext MauiContext { get; private set; }
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    IWindow IWindowHandler.VirtualView => VirtualView as IWindow;
    public object PlatformView => null;
    object IWindowHandler.PlatformView => null;
    public bool HasContainer { get; set; }
    public object ContainerView => null;
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object args = null) { }
    public void DisconnectHandler() { }
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
  }
}
