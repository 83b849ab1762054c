/*
 * Holds the app's dependency container: one static service provider, built on first access,
 * registers the core components as singletons together with the initializer types they are given,
 * plus named HTTP clients. The Instance helpers resolve from it and turn a missing service into
 * NotImplementedException. Per-machine providers, cached by machine id, carry only a cloud
 * uploader and its own set of HTTP clients with model-specific upload and notification addresses.
 */
using Microsoft.Extensions.DependencyInjection;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.WPF.Models.Initializer;
using BrivaVo.ConnectHub3.Maui.Models.Initializer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;

namespace BrivaVo.ConnectHub3.Maui.Models;

public class DIContainer
{
    /// <summary>
    /// Built once by the type initializer, so every Instance helper and every initializer that
    /// calls back here shares the same provider and singletons.
    /// </summary>
    public static IServiceProvider Services { get; } = ConfigureServices();

    /// <summary>
    /// Per-machine providers keyed by machine id, filled by CloudUploaderInstance(string).
    /// </summary>
    public static ConcurrentDictionary<string, IServiceProvider> ModelServices { get; } = new ConcurrentDictionary<string, IServiceProvider>();

    static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        // SQLiteAccessor is registered twice, once behind ILocalResourceAccessor and once as
        // itself; these are separate singleton registrations, so SQLiteAccessorInstance serves the
        // concrete one.
        services.AddSingleton<ILocalResourceAccessor, SQLiteAccessor>();
        services.AddSingleton<ISQLiteAccessorInitializer, SQLiteAccessorInitializer>();
        services.AddSingleton<IPrinterCommanderInitializer, PrinterCommanderInitializer>();
        services.AddSingleton<SQLiteAccessor>();
        services.AddSingleton<PrinterCommander>();
        services.AddSingleton<IDLLManagerInitializer, DLLManagerInitializer>();
        services.AddSingleton<DLLManager>();
        services.AddSingleton<ICommunicationInitializer, CommunicationInitializer>();
        services.AddSingleton<Communication>();
        // The fully qualified name picks the type from the WPF initializer namespace, since both
        // initializer namespaces are imported.
        services.AddSingleton<IEventSchedulerInitializer, BrivaVo.ConnectHub3.WPF.Models.Initializer.EventSchedulerInitializer>();
        services.AddSingleton<EventScheduler>();
        services.AddSingleton<IAccountManagerInitializer, AccountManagerInitializer>();
        services.AddSingleton<IAccountManager, AzureAccountManager>();
        // Transient, so each resolve creates a new uploader.
        services.AddTransient<CloudUploader>();
        services.AddSingleton<IIoTHubDevicesInitializer, IoTHubDevicesInitializer>();
        services.AddSingleton<IoTHubDevices>();

        // Named clients are picked by these names, so the strings must match what consumers
        // request; each address passes through CloudAddress.Resolve before becoming the base Uri.
        services.AddHttpClient("D2C", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://api.cloud.example/d2c-hub/prod/"));
        });
        services.AddHttpClient("Notification", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://notify-hub.cloud.example/api/"));
        });
        services.AddHttpClient("CheckConnection", httpClient =>
        {
            httpClient.BaseAddress = new Uri(CloudAddress.Resolve("https://clients3.google.com/generate_204"));
        });
        services.AddHttpClient("D2AAD", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://api.cloud.example/d2aad-hub/prod/"));
        });
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// GetService returns null for an unregistered type, and the null-coalescing throw turns that
    /// into NotImplementedException.
    /// </summary>
    public static PrinterCommander PrinterCommanderInstance() => Services.GetService(typeof(PrinterCommander)) as PrinterCommander ?? throw new NotImplementedException();

    public static SQLiteAccessor SQLiteAccessorInstance() => Services.GetService(typeof(SQLiteAccessor)) as SQLiteAccessor ?? throw new NotImplementedException();

    public static DLLManager DLLManagerInstance() => Services.GetService(typeof(DLLManager)) as DLLManager ?? throw new NotImplementedException();

    public static Communication CommunicationInstance() => Services.GetService(typeof(Communication)) as Communication ?? throw new NotImplementedException();

    public static EventScheduler EventSchedulerInstance() => Services.GetService(typeof(EventScheduler)) as EventScheduler ?? throw new NotImplementedException();

    public static IAccountManager AccountManagerInstance() => Services.GetService(typeof(IAccountManager)) as IAccountManager ?? throw new NotImplementedException();

    public static CloudUploader CloudUploaderInstance() => Services.GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();

    public static IoTHubDevices IoTHubDevicesInstance() => Services.GetService(typeof(IoTHubDevices)) as IoTHubDevices ?? throw new NotImplementedException();

    /// <summary>
    /// Example: the first call for machine "M1" builds a provider, stores it and returns an
    /// uploader; a later call for "M1" reuses that provider but still gets a fresh uploader,
    /// because the uploader is transient.
    /// </summary>
    public static CloudUploader CloudUploaderInstance(string machineid)
    {
        if (ModelServices.ContainsKey(machineid)) return ModelServices[machineid].GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();
        var services = new ServiceCollection();
        // Here the uploader is paired with the model initializer, and the upload and notification
        // clients point at model addresses, while CheckConnection and D2AAD use the same addresses
        // as the main provider.
        services.AddSingleton<IModelCloudUploaderInitializer, ModelCloudUploaderInitializer>();
        services.AddTransient<CloudUploader>();
        services.AddHttpClient("D2C", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://api.cloud.example/d2c-dll/prod/"));
        });
        services.AddHttpClient("Notification", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://notify-model.cloud.example/api/"));
        });
        services.AddHttpClient("CheckConnection", httpClient =>
        {
            httpClient.BaseAddress = new Uri(CloudAddress.Resolve("https://clients3.google.com/generate_204"));
        });
        services.AddHttpClient("D2AAD", httpclient =>
        {
            httpclient.BaseAddress = new Uri(CloudAddress.Resolve("https://api.cloud.example/d2aad-hub/prod/"));
        });
        var service = services.BuildServiceProvider();
        // TryAdd leaves an entry that already exists untouched; this call still returns an
        // uploader from the provider it just built.
        ModelServices.TryAdd(machineid, service);
        return service.GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();
    }
}
