/*
 * Contract for a tray icon: a click callback, and async setup tied to a window.
 */
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Services;

public interface ITrayService
{
  Action ClickHandler { get; set; }
  Task Initialize(Window window);
}
