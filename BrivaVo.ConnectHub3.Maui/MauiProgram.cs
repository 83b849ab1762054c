namespace BrivaVo.ConnectHub3.Maui;

public static class MauiProgram
{
  public static MauiApp CreateMauiApp()
  {
    var builder = MauiApp.CreateBuilder();
    builder.UseMauiApp<App>();
#if MACCATALYST
    builder.ConfigureMauiHandlers(handlers =>
    {
      handlers.AddHandler<Views.Dictionary.IPAddressInputForm, Views.Dictionary.IPAddressInputFormHandlerMaccatalyst>();
    });
    builder.Services.AddSingleton<Services.ITrayService, MacCatalyst.TrayService>();
#endif
    return builder.Build();
  }
}
