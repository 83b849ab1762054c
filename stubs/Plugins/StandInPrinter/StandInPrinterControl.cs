// Stand-in plug-in: outside code the cloud distributes (a printer series plug-in's control),
// written here so the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.CommonUtility;
using Microsoft.Azure.Devices.Client;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;

namespace BrivaVo.StandInPrinter
{
    /// <summary>
    /// The printer's page: its name (nickname or machine id), model, serial number, firmware and
    /// state, bound to the model so they follow its changes. Through the hub's IoT Hub hooks it
    /// reports {"standinprinters": {machineid: {"model", "state"}}} in the PC's device twin and
    /// answers the direct method "StandInPrinter.&lt;machineid&gt;" with {"machineid", "menu", "state"};
    /// the last subscription plan the hub notified is kept in Subscription.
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

        public JObject? Subscription { get; private set; }

        public override void NotifySubscription(JObject specifications)
        {
            Subscription = specifications;
        }

        public override void GetUpdateDeviceTwinMethod(Func<Dictionary<string, object>, Task<bool>> updateDeviceTwinMethod)
        {
            JObject printer = new JObject { ["model"] = Read("model"), ["state"] = Read("state") };
            _ = updateDeviceTwinMethod(new Dictionary<string, object> { ["standinprinters"] = new JObject { [_model.MachineID] = printer } });
        }

        public override void GetDirectMethodRegisterMethod(Func<string, MethodCallback, object?, Task<bool>> dmRegisterMethod)
        {
            _ = dmRegisterMethod("StandInPrinter." + _model.MachineID, (request, context) =>
            {
                JObject answer = new JObject { ["machineid"] = _model.MachineID, ["menu"] = GetMenuString(), ["state"] = Read("state") };
                return Task.FromResult(new MethodResponse(System.Text.Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None)), 200));
            }, null);
        }

        public override string GetMenuString()
        {
            return string.IsNullOrEmpty(_model.Nickname) ? _model.MachineID : _model.Nickname;
        }

        private JToken Read(string name)
        {
            return _model.Parameter.GetParameter(name) ?? JValue.CreateNull();
        }

        private static Label BoundLabel(string path, string format)
        {
            Label label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
            return label;
        }
    }
}
