/*
 * View contract for choosing a USB printer driver: the driver list, the selected index and the
 * chosen driver's name.
 */
using System.Collections.ObjectModel;

using Microsoft.Maui;

using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

public interface IUSBDriverPicker : IView
{
  ObservableCollection<VmRegisterPrinterView.DriverName> USBDriverList { get; set; }
  int SelectedDriverIndex { get; set; }
  string PrinterDriverName { get ; set ; }
}
