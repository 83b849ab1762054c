/*
 * Supplies the DLL manager with its plug-in folder and its cloud lookups. Requested names are
 * split by whether they appear in the default list from the container: those are fetched from the
 * container, and the rest from a series named after the version of the common printer library this
 * app is built with, plus an OS suffix. Local versions come from the file version of .dll files,
 * plus .exe files on Windows, or .app bundles' Info.plist and .dylib files elsewhere. The default
 * list is cached after the first non-empty read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.IO;
using Microsoft.Maui.Controls;

using Newtonsoft.Json.Linq;

using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Dlls;
using print = BrivaVo.Common;
using ui = BrivaVo.CommonUtility;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

public class DLLManagerInitializer : IDLLManagerInitializer
{
  /// <summary>
  /// The folder is created at construction by PrepareFolder.
  /// </summary>
  private readonly string _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/dlls");
  private readonly string _container = "defaultdll2";
  private readonly Version _commonDLLVersion;

  private Dictionary<string, Version> defaultDllDictionary;

  public DLLManagerInitializer()
  {
    this.PrepareFolder();
    // The version of the assembly holding PrinterModel selects which series of plug-ins to
    // download.
    this._commonDLLVersion = GetCommonDLLVersion();
  }

  private void PrepareFolder()
  {
    if(!Directory.Exists(this._folderPath))
    {
      Directory.CreateDirectory(this._folderPath);
    }
  }

  /// <summary>
  /// Static, so it is read once when the class is first used, from the cloud uploader the DI
  /// container gives at that moment.
  /// </summary>
  private static readonly Func<JObject, Task<JObject>> d2cInvoke = DIContainer.CloudUploaderInstance().D2CInvoke;

  public async Task<bool> DownloadDLLs(HashSet<string> dllNames)
  {
    var defaults = await this.GetDefaultDllVersions();
    bool hasDefault = false;
    bool hasSeries = false;
    // Any requested name in the default list turns on the default download, and any requested name
    // that is not in it turns on the series download.
    foreach(var name in dllNames)
    {
      if(defaults.ContainsKey(name))
      {
        hasDefault = true;
      }
      else
      {
        hasSeries = true;
      }
    }
    // download default DLLs
    if(hasDefault)
    {
      // The whole dllNames set goes to both downloads, not just the matching part. A failure
      // returns false at once, so the series download is not tried after a failed default
      // download.
      if(!await DllFunctions.DownloadDefaultDlls(this._container, dllNames, this._folderPath, d2cInvoke))
        return false;
    }

    // download series DLLs
    if(hasSeries)
    {
      var os = OperatingSystem.IsWindows() ? "" : "-maccatalyst";
      var series = $"{_commonDLLVersion.Major}-{_commonDLLVersion.Minor}-{_commonDLLVersion.Build}{os}";
      if(!await DllFunctions.DownloadSeriesDlls(dllNames, series, this._folderPath, d2cInvoke))
        return false;
    }
    return true;
  }

  public async Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames)
  {
    var defaults = await this.GetDefaultDllVersions();
    bool hasDefault = false;
    bool hasSeries = false;
    foreach(var name in dllNames)
    {
      if(defaults.ContainsKey(name))
      {
        hasDefault = true;
      }
      else
      {
        hasSeries = true;
      }
    }
    // Keyed by file name; a name returned by both lookups would make the second Add throw.
    var dlls = new Dictionary<string, Version>();
    // get default DLL versions
    if(hasDefault)
    {
      var defaultDlls = await DllFunctions.GetDefaultDllVersions(this._container, dllNames, d2cInvoke);
      foreach(var dll in defaultDlls)
      {
        // Version.Parse throws on a version string it can't read, and the exception leaves this
        // method.
        dlls.Add(dll.FileName, Version.Parse(dll.Version));
      }
    }

    // get series DLL versions
    if(hasSeries)
    {
      var os = OperatingSystem.IsWindows() ? "" : "-maccatalyst";
      var series = $"{_commonDLLVersion.Major}-{_commonDLLVersion.Minor}-{_commonDLLVersion.Build}{os}";
      var seriesDlls = await DllFunctions.GetSeriesDllVersions(dllNames, series, d2cInvoke);
      foreach(var dll in seriesDlls)
      {
        dlls.Add(dll.FileName, Version.Parse(dll.Version));
      }
    }
    return dlls;
  }

  /// <summary>
  /// Cached after the first call that reads a list; pass force to refetch. A duplicate file name in
  /// the list throws from Add.
  /// </summary>
  public async Task<Dictionary<string, Version>> GetDefaultDllVersions(bool force = false)
  {
    if(force || defaultDllDictionary == null || defaultDllDictionary.Count == 0)
    {
      // The cache is replaced only after the whole list is read, and an empty list is fetched
      // again on the next call, so a failed fetch is not kept.
      var dictionary = new Dictionary<string, Version>();
      var list = await DllFunctions.GetDefaultDllList(this._container, d2cInvoke);
      foreach(var dll in list)
      {
        dictionary.Add(dll.FileName, Version.Parse(dll.Version));
      }
      defaultDllDictionary = dictionary;
    }
    return defaultDllDictionary;
  }

  public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames)
  {
    var versions = new Dictionary<string, Version>();
    // Subfolders are searched, but a name matches only when the folder joined with it equals a
    // found path, so a name may include a subfolder.
    var dllFiles = Directory.GetFiles(_folderPath, "*.dll", SearchOption.AllDirectories).ToHashSet();
    foreach(var name in dllNames)
    {
      var path = Path.Combine(this._folderPath, name);
      if(dllFiles.Contains(path))
      {
        var fileInfo = FileVersionInfo.GetVersionInfo(path);
        // A file with no FileVersion is reported as 0.0.0.0.
        versions.Add(name, Version.Parse(fileInfo.FileVersion ?? "0.0.0.0"));
      }
    }

    if(OperatingSystem.IsWindows())
    {
      var exeFiles = Directory.GetFiles(_folderPath, "*.exe", SearchOption.AllDirectories).ToHashSet();
      foreach(var name in dllNames)
      {
        var path = Path.Combine(this._folderPath, name);
        if(exeFiles.Contains(path))
        {
          var fileInfo = FileVersionInfo.GetVersionInfo(path);
          versions.Add(name, Version.Parse(fileInfo.FileVersion ?? "0.0.0.0"));
        }
      }
    }
    else
    {
      // .app bundles are directories, so they are found with GetDirectories rather than GetFiles.
      var appDirs = Directory.GetDirectories(_folderPath, "*.app", SearchOption.AllDirectories).ToHashSet();
      foreach(var name in dllNames)
      {
        var path = Path.Combine(this._folderPath, name);
        if(appDirs.Contains(path))
        {
          var plistPath = Path.Combine(path, "Contents", "Info.plist");
          Version version = null;
          if(File.Exists(plistPath))
          {
            Version.TryParse(System.Xml.Linq.XDocument.Load(plistPath).Descendants("key").FirstOrDefault(e => e.Value == "CFBundleShortVersionString")?.NextNode is System.Xml.Linq.XElement element ? element.Value : string.Empty, out version);
          }
          versions.Add(name, version ?? new Version("0.0.0.0" ));
        }
      }

      var dylibFiles = Directory.GetFiles(_folderPath, "*.dylib", SearchOption.AllDirectories).ToHashSet();
      foreach(var name in dllNames)
      {
        var path = Path.Combine(this._folderPath, name);
        if(dylibFiles.Contains(path))
        {
          var fileInfo = FileVersionInfo.GetVersionInfo(path);
          versions.Add(name, Version.Parse(fileInfo.FileVersion ?? "0.0.0.0"));
        }
      }
    }
    return versions;
  }

  public Assembly GetDllAssembly(string dllName)
  {
    var filePath = Path.Combine(this._folderPath, dllName);
    try
    {
      // Any load failure returns null instead of throwing.
      return Assembly.LoadFrom(filePath);
    }
    catch
    {
      return null;
    }
  }

  private static Version GetCommonDLLVersion() => typeof(print.PrinterModel).Assembly.GetName().Version ?? new Version("0.0.0.0");

  public Type ControlBaseType() => typeof(ui.CommonUtilityControl);

  public IoTHubDevices GetIoTHubDevicesInstance() => DIContainer.IoTHubDevicesInstance();
}
