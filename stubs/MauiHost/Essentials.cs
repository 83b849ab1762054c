// Stand-in for MAUI's platform layer (not available here): the Essentials services the app calls.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>
/// Preferences kept in a JSON file, one section a shared name.
/// </summary>
public sealed class FilePreferences : IPreferences
{
  private readonly string _path;
  private readonly object _lock = new();

  public FilePreferences(string path) => _path = path;

  private Dictionary<string, Dictionary<string, string>> Load() =>
    File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path)) : new();

  private void Change(string sharedName, Action<Dictionary<string, string>> change)
  {
    lock (_lock)
    {
      var all = Load();
      if (!all.TryGetValue(sharedName ?? string.Empty, out var section))
      {
        all[sharedName ?? string.Empty] = section = new();
      }
      change(section);
      Directory.CreateDirectory(Path.GetDirectoryName(_path));
      File.WriteAllText(_path, JsonSerializer.Serialize(all));
    }
  }

  private bool TryGet(string key, string sharedName, out string value)
  {
    lock (_lock)
    {
      value = null;
      return Load().TryGetValue(sharedName ?? string.Empty, out var section) && section.TryGetValue(key, out value);
    }
  }

  public bool ContainsKey(string key, string sharedName = null) => TryGet(key, sharedName, out _);

  public void Remove(string key, string sharedName = null) => Change(sharedName, section => section.Remove(key));

  public void Clear(string sharedName = null) => Change(sharedName, section => section.Clear());

  public void Set<T>(string key, T value, string sharedName = null) =>
    Change(sharedName, section => section[key] = Convert.ToString(value is DateTime time ? time.ToBinary() : value, CultureInfo.InvariantCulture));

  public T Get<T>(string key, T defaultValue, string sharedName = null)
  {
    if (!TryGet(key, sharedName, out var text))
    {
      return defaultValue;
    }
    if (typeof(T) == typeof(DateTime))
    {
      return (T)(object)DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
    }
    return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
  }
}

public sealed class HostDeviceInfo : IDeviceInfo
{
  public string Model => Environment.MachineName;
  /// <summary>
  /// Always "Unknown" in this stub, while MAUI reports the device maker's name.
  /// </summary>
  public string Manufacturer => "Unknown";
  public string Name => Environment.MachineName;
  public string VersionString => Environment.OSVersion.VersionString;
  public Version Version => Environment.OSVersion.Version;
  public DevicePlatform Platform => DevicePlatform.Create(Environment.OSVersion.Platform.ToString());
  public DeviceIdiom Idiom => DeviceIdiom.Desktop;
  public DeviceType DeviceType => DeviceType.Physical;
}

public sealed class HostDeviceDisplay : IDeviceDisplay
{
  public bool KeepScreenOn { get; set; }
  /// <summary>
  /// This stub has a fixed 1920 by 1080 landscape display at density 1; MAUI reports the real
  /// screen.
  /// </summary>
  public DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
  /// <summary>
  /// Handlers added here are dropped, so this event never fires, unlike MAUI, which raises it when
  /// the display changes.
  /// </summary>
  public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>
/// There is no browser or shell here: what would be opened is written to the log.
/// </summary>
public sealed class HostLauncher : IBrowser, ILauncher
{
  public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
  {
    Host.Log($"[browser] {uri}");
    return Task.FromResult(true);
  }

  /// <summary>
  /// Always true in this stub; MAUI's launcher checks whether some app can open the URI.
  /// </summary>
  public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

  public Task<bool> OpenAsync(Uri uri)
  {
    Host.Log($"[launcher] {uri}");
    return Task.FromResult(true);
  }

  public Task<bool> OpenAsync(OpenFileRequest request)
  {
    Host.Log($"[launcher] {request.File?.FullPath}");
    return Task.FromResult(true);
  }

  public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

public static class Essentials
{
  /// <summary>
  /// MAUI keeps the setters of its default implementations for the platforms; the host calls
  /// them the same way.
  /// </summary>
  public static void Install(string preferencesPath)
  {
    var launcher = new HostLauncher();
    Set(typeof(Preferences), "SetDefault", new FilePreferences(preferencesPath));
    Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
    Set(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
    Set(typeof(Browser), "SetDefault", launcher);
    Set(typeof(Launcher), "SetDefault", launcher);
  }

  private static void Set(Type type, string method, object implementation) =>
    type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new[] { implementation });
}
