// Stand-in plug-in: outside code the cloud distributes (a printer series plug-in's control),
// written here so the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.CommonUtility;
using Microsoft.Maui.Controls;

namespace BrivaVo.StandInPrinter
{
    /// <summary>
    /// The printer's page: its name (nickname or machine id), model, serial number, firmware and
    /// state, bound to the model so they follow its changes.
    /// </summary>
    public sealed class StandInPrinterControl : CommonUtilityControl
    {
        private readonly PrinterModel _model;

        public StandInPrinterControl(ILocalResourceAccessor accessor, PrinterModel model) : base(accessor)
        {
            _model = model;
            BindingContext = model;
            Content = new VerticalStackLayout
            {
                Padding = 12,
                Spacing = 6,
                Children =
                {
                    BoundLabel(nameof(StandInPrinterModel.DisplayName), "{0}"),
                    BoundLabel(nameof(StandInPrinterModel.ModelName), "Model: {0}"),
                    BoundLabel(nameof(StandInPrinterModel.SerialNumber), "Serial: {0}"),
                    BoundLabel(nameof(StandInPrinterModel.FirmwareVersion), "Firmware: {0}"),
                    BoundLabel(nameof(StandInPrinterModel.StatusText), "State: {0}"),
                },
            };
        }

        public override string GetMenuString()
        {
            return string.IsNullOrEmpty(_model.Nickname) ? _model.MachineID : _model.Nickname;
        }

        private static Label BoundLabel(string path, string format)
        {
            Label label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
            return label;
        }
    }
}
