namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using BrivaVo.ConnectHub3.Maui.ViewModels;

/// <summary>
/// It defines the USB driver picker.
/// </summary>
public class USBDriverPicker : View, IUSBDriverPicker
{
    /// <summary>
    /// Gets or sets the USB driver list.
    /// </summary>
    /// <value>The USB driver list.</value>
    public ObservableCollection<VmRegisterPrinterView.DriverName> USBDriverList
    {
        get
        {
            // The default collection instance is made once by BindableProperty.Create, so every
            // picker that never sets this property shares that same collection.
            return (ObservableCollection<VmRegisterPrinterView.DriverName>)this.GetValue(USBDriverListProperty);
        }

        set
        {
            this.SetValue(USBDriverListProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the index of the selected driver.
    /// </summary>
    /// <value>The index of the selected driver.</value>
    public int SelectedDriverIndex
    {
        get
        {
            // The default of -1 means that no driver is selected.
            return (int)this.GetValue(SelectedDriverIndexProperty);
        }

        set
        {
            this.SetValue(SelectedDriverIndexProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the name of the printer driver.
    /// </summary>
    /// <value>The name of the printer driver.</value>
    public string PrinterDriverName
    {
        get
        {
            // The default is an empty string, not null, until a value is bound.
            return (string)this.GetValue(PrinterDriverNameProperty);
        }

        set
        {
            this.SetValue(PrinterDriverNameProperty, value);
        }
    }

    /// <summary>
    /// Identifies the <see cref="USBDriverListProperty"/> bindable property.
    /// </summary>
    public static readonly BindableProperty USBDriverListProperty = BindableProperty.Create(nameof(USBDriverList), typeof(ObservableCollection<VmRegisterPrinterView.DriverName>), typeof(USBDriverPicker), new ObservableCollection<VmRegisterPrinterView.DriverName>(), BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="SelectedDriverIndexProperty"/> bindable property.
    /// </summary>
    public static readonly BindableProperty SelectedDriverIndexProperty = BindableProperty.Create(nameof(SelectedDriverIndex), typeof(int), typeof(USBDriverPicker), -1, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="PrinterDriverNameProperty"/> bindable property.
    /// </summary>
    public static readonly BindableProperty PrinterDriverNameProperty = BindableProperty.Create(nameof(PrinterDriverName), typeof(string), typeof(USBDriverPicker), string.Empty, BindingMode.OneWay);
}
