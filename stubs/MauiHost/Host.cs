// Stand-in for MAUI's platform layer (not available here): a short program that does the host's
// part and no more. It builds the app, gives MAUI a UI thread and the Essentials services the app
// calls, creates the app's window, shows each page the shell navigates to, and logs each page,
// alert and popup that would be on screen. Lines typed on the console stand for the user's hand:
// "1"/"2" answer an open alert, "type <entry name or placeholder> <text>" (an IP address form
// takes a.b.c.d), "tap <text> [n]" (the n-th button, radio button, tappable text or image with
// that text), "check <n>" (the n-th check box or switch), "pick <item>" (in a picker or the USB
// driver picker), "show". It runs until the app quits.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using BrivaVo.ConnectHub3.Maui;
using BrivaVo.ConnectHub3.Maui.Views.Dictionary;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace MauiHost;

public static class Host
{
  public static event Action<string> Logged;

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
      var shown = Shown(page);
      switch (words[0])
      {
        case "show":
          Log(Describe(page));
          break;
        case "type" when words.Length >= 2:
          // By its name, or by the placeholder a user sees in it; no text empties it.
          var typed = words.ElementAtOrDefault(2) ?? string.Empty;
          var field = shown.Select(e => e.FindByName(words[1])).FirstOrDefault(e => e is InputView or IIPAddressInputForm && shown.Contains(e));
          if (field == null && shown.OfType<InputView>().FirstOrDefault(e => !string.IsNullOrEmpty(e.Placeholder) && $"{line} ".StartsWith($"type {e.Placeholder} ")) is InputView byPlaceholder)
          {
            field = byPlaceholder;
            typed = $"{line} ".Substring($"type {byPlaceholder.Placeholder} ".Length).TrimEnd();
          }
          var segments = typed.Split('.');
          switch (field)
          {
            case InputView entry:
              entry.Text = typed;
              break;
            // As its handler does: four fields of up to three digits, written back when they make an address.
            case IIPAddressInputForm form when !form.IsReadOnly && segments.Length == 4 && segments.All(f => f.Length is > 0 and <= 3 && f.All(char.IsAsciiDigit))
              && IPAddress.TryParse(string.Join(".", segments.Select(int.Parse)), out var address):
              form.IPAddress = address;
              break;
            default:
              Log($"[host] no entry {words[1]} that takes {typed}");
              break;
          }
          break;
        case "tap" when words.Length >= 2:
          // "tap <text> <n>" taps the n-th of several with that text.
          var text = line.Substring(4).Trim();
          var space = text.LastIndexOf(' ');
          var taps = shown.Where(e => e.IsEnabled && Tappable(e) == text).ToList();
          if (taps.Count == 0 && space > 0 && int.TryParse(text.Substring(space + 1), out var nth) && nth > 0)
          {
            taps = shown.Where(e => e.IsEnabled && Tappable(e) == text.Substring(0, space)).Skip(nth - 1).ToList();
          }
          switch (taps.FirstOrDefault())
          {
            case IButton button:
              // As a click does: its command runs and Clicked is raised.
              button.Clicked();
              break;
            case RadioButton radio:
              radio.IsChecked = true;
              break;
            case Label label:
              foreach (var tap in label.GestureRecognizers.OfType<TapGestureRecognizer>())
              {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tap, new object[] { label, null });
              }
              break;
            default:
              Log($"[host] nothing to tap named {text}");
              break;
          }
          break;
        case "check" when words.Length == 2 && int.TryParse(words[1], out var n):
          switch (shown.Where(e => e.IsEnabled && e is CheckBox or Switch).ElementAtOrDefault(n - 1))
          {
            case CheckBox box:
              box.IsChecked = !box.IsChecked;
              break;
            case Switch toggle:
              toggle.IsToggled = !toggle.IsToggled;
              break;
            default:
              Log($"[host] no check box or switch {n}");
              break;
          }
          break;
        case "pick" when words.Length >= 2:
          var item = line.Substring(5).Trim();
          if (shown.OfType<Picker>().FirstOrDefault(p => p.IsEnabled && p.Items.Contains(item)) is Picker picker)
          {
            picker.SelectedIndex = picker.Items.IndexOf(item);
          }
          // As its handler does: the chosen driver's index is written back.
          else if (shown.OfType<IUSBDriverPicker>().FirstOrDefault(p => p.IsEnabled && p.USBDriverList.Any(d => d.Name == item)) is IUSBDriverPicker drivers)
          {
            drivers.SelectedDriverIndex = drivers.USBDriverList.ToList().FindIndex(d => d.Name == item);
          }
          else
          {
            Log($"[host] no picker with {item}");
          }
          break;
        default:
          Log("[host] 1 | 2 | show | type <entry name or placeholder> <text> | tap <text> [n] | check <n> | pick <item>");
          break;
      }
    });
  }

  /// <summary>
  /// What a click lands on: a button's or a radio button's text (an icon font's glyph by its
  /// code, e.g. E721), a tappable label's, an image button's image.
  /// </summary>
  private static string Tappable(Element element) => element switch
  {
    Button { Text: [var glyph] } when char.IsBetween(glyph, '\uE000', '\uF8FF') => $"{(int)glyph:X4}",
    Button button => button.Text,
    ImageButton image => (image.Source as FileImageSource)?.File ?? "image",
    RadioButton radio => (radio.Content as Label)?.Text ?? radio.Content?.ToString(),
    Label label when label.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => label.Text,
    _ => null,
  };

  /// <summary>
  /// The visible elements of a page; a list view's rows are made, as a platform makes them to
  /// show them.
  /// </summary>
  private static List<VisualElement> Shown(Page page)
  {
    foreach (var list in page?.GetVisualTreeDescendants().OfType<ListView>() ?? Enumerable.Empty<ListView>())
    {
      var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
      for (var i = 0; i < rows.Count; i++)
      {
        _ = rows[i];
      }
    }
    return page?.GetVisualTreeDescendants().OfType<VisualElement>().Where(IsShown).ToList() ?? new();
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
  /// What a person would see: the texts, [buttons] (and tappable texts and images), (x) radio
  /// buttons, &lt;entries&gt;, [x] check boxes, (on) switches and {pickers, *chosen*} that are
  /// visible.
  /// </summary>
  private static string Describe(Page page)
  {
    var parts = Shown(page).Select(e => e switch
    {
      RadioButton radio => $"({(radio.IsChecked ? "x" : " ")}) {Tappable(radio)}",
      Label or Button or ImageButton when Tappable(e) is string text => $"[{text}]",
      Label label => label.Text,
      InputView input => string.IsNullOrEmpty(input.Placeholder) ? $"<{input.Text}>" : $"<{input.Placeholder}: {input.Text}>",
      IIPAddressInputForm form => $"<{form.IPAddress}>",
      CheckBox box => box.IsChecked ? "[x]" : "[ ]",
      Switch toggle => toggle.IsToggled ? "(on)" : "(off)",
      Picker picker => $"{{{string.Join(" / ", picker.Items.Select((t, i) => i == picker.SelectedIndex ? $"*{t}*" : t))}}}",
      IUSBDriverPicker drivers => $"{{{string.Join(" / ", drivers.USBDriverList.Select((d, i) => i == drivers.SelectedDriverIndex ? $"*{d}*" : d.Name))}}}",
      _ => null,
    }).Where(t => !string.IsNullOrEmpty(t));
    var name = (page as ContentPage)?.Content is CommunityToolkit.Maui.Views.Popup popup ? popup.GetType().Name : page?.GetType().Name;
    // The theme the user chose shows in every colour.
    var theme = Application.Current?.UserAppTheme is AppTheme.Dark or AppTheme.Light ? $" ({Application.Current.UserAppTheme})" : string.Empty;
    return $"{name}{theme}: {string.Join(" | ", parts)}";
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
          OpenAlerts.Enqueue(alert);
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
