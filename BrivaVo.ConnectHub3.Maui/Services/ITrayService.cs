using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Services;

public interface ITrayService
{
  Action ClickHandler { get; set; }
  /// <summary>
  /// The handler is called when the tray icon is clicked.
  /// </summary>
  Task Initialize(Window window);
}
