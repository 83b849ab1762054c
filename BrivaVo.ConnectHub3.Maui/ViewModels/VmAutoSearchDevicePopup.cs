/*
 * Shows the printers found by a device search and registers the ones the user checks.
 * NewlyFoundDevices turns search results into CandidatePrinter objects, drops those already
 * registered or already offered, and records the rest so they are not offered again. The
 * constructor receives that list. RegisterButton runs RegisterPrinterAsync, which works through
 * the printer commander's PrinterList, gathers failure messages for one alert, then closes the
 * popup. UpdateContentsSize rescales every bound size by the display density.
 */
using CommunityToolkit.Maui.Views;
using System.Drawing;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.Common;
using Colors = Microsoft.Maui.Graphics.Colors;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Collections.Generic;
using System.Net;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

public partial class VmAutoSearchDevicePopup : ViewModel
{
	/// <summary>
	/// CancelButton calls CloseAsync on this directly, while RegisterPrinterAsync also copes with a
	/// null popup.
	/// </summary>
	private readonly Popup _popup;
	/// <summary>
	/// Set by the owner and called with title, message and button text; while it is null, every
	/// alert in this class is skipped.
	/// </summary>
	public Action<string, string, string>? _displayAlert;

	/// <summary>
	/// A copy of the constructor's list, so removing registered candidates here leaves the caller's
	/// list unchanged.
	/// </summary>
	[ObservableProperty]
	ObservableCollection<CandidatePrinter> _candidatePrinterList = new();

	[ObservableProperty]
	object _okButtonColor = "#4472C4";

	[ObservableProperty]
	object _cancelButtonColor = Colors.Gray;

	[ObservableProperty]
	bool _isVisibleRegisterButton = true;
	[ObservableProperty]
	bool _isVisibleProcessingIcon = false;

	/// <summary>
	/// These defaults equal what UpdateContentsSize produces for density 1, except the two
	/// spacings, which it sets to 0 at density 1.
	/// </summary>
	[ObservableProperty]
	double _sizeL = 30;
	[ObservableProperty]
	double _sizeM = 20;
	[ObservableProperty]
	double _sizeS = 10;
	[ObservableProperty]
	double _buttonHeight = 30;
	[ObservableProperty]
	double _buttonWidth = 110;
	[ObservableProperty]
	double _buttonFontSize = 18;
	[ObservableProperty]
	double _rowHeight = 35;
	[ObservableProperty]
	double _checkBoxScale = 1;
	[ObservableProperty]
	double _lineSpacing = -5.6;
	[ObservableProperty]
	double _controlSpacing = -2.8;
	[ObservableProperty]
	Microsoft.Maui.Thickness _margin1 = new(10, 0);

	public VmAutoSearchDevicePopup(Popup popup, List<CandidatePrinter> newDevices)
	{
		_popup = popup;
		CandidatePrinterList = newDevices.ToObservableCollection();
	}

	public void Initialize()
	{
		IsVisibleRegisterButton = true;
		IsVisibleProcessingIcon = false;
	}

	/// <summary>
	/// Each size is its base value divided by density. At density 2, ButtonWidth becomes 55,
	/// ButtonFontSize 9 and RowHeight 17.5. Margin1 reads the new SizeS, so it must be set after
	/// SizeS.
	/// </summary>
	public void UpdateContentsSize(double density)
	{
		SizeL = 30/density;
		SizeM = 20/density;
		SizeS = 10/density;
		ButtonHeight = 30/density;
		ButtonWidth = 110/density;
		ButtonFontSize = 18/density;
		RowHeight = 35/density;
		CheckBoxScale = 1/density;
		Margin1 = new(SizeS, 0);
		// The spacings are multiplied rather than divided: density 2 gives LineSpacing -11.2 and
		// ControlSpacing -5.6.
		if (density != 1)
		{
			LineSpacing = -5.6 * density;
			ControlSpacing = -2.8 * density;
		}
		else
		{
			LineSpacing = 0;
			ControlSpacing = 0;
		}
	}

	public async Task RegisterPrinterAsync()
	{
		// Every row is disabled so checkboxes cannot change while registrations are awaited.
		IsVisibleRegisterButton = false;
		IsVisibleProcessingIcon = true;

		foreach (CandidatePrinter printer in CandidatePrinterList)
		{
			printer.IsEnable = false;
		}

		try
		{
			// A snapshot is needed because successful registrations remove items from
			// CandidatePrinterList inside the loop, which would break enumeration of the live
			// collection.
			var checkedPrinterList = new List<CandidatePrinter>();
			checkedPrinterList.AddRange(CandidatePrinterList.Where(printer => printer.IsCheck));

			// With nothing checked, the UI is restored and the method returns early, so the popup
			// stays open.
			if (checkedPrinterList.Count == 0)
			{
				_displayAlert?.Invoke("", BrivaVo.ConnectHub3.Maui.Properties.Resources.PrinterUnselectMsg, "OK");
				IsVisibleRegisterButton = true;
				IsVisibleProcessingIcon = false;
				foreach (CandidatePrinter printer in CandidatePrinterList)
				{
					printer.IsEnable = true;
				}
				return;
			}

			List<string> alertText = new();
			foreach (CandidatePrinter checkedPrinter in checkedPrinterList)
			{
				// A candidate missing its machine id or version is reported as failed and never
				// registered.
				if (string.IsNullOrEmpty(checkedPrinter.Machineid) || string.IsNullOrEmpty(checkedPrinter.Version))
				{
					alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.FailedPrinterRegistrationMsg);
					continue;
				}

				// A Port that parses as an IP address takes the network path. Any other non-empty
				// Port is treated as a USB port name.
				if (IPAddress.TryParse(checkedPrinter.Port, out IPAddress? address))
				{
					foreach (var item in DIContainer.PrinterCommanderInstance().PrinterList)
					{
						if (Equals(item.Value.GetPort(), address) && !Equals(item.Key, checkedPrinter.Machineid))
						{
							item.Value.SetPort(new IPAddress(new byte[4]));
							if (item.Value.ConnectionStatus != PrinterConnectStatusEnum.Disconnect)
							{
								item.Value.ConnectionStatus = PrinterConnectStatusEnum.ErrorDisconnect;
							}
						}
					}
					// A printer that is already registered only has its address updated.
					// Reconnection is requested only if SetPort succeeds and the printer is not
					// Disconnect. The candidate stays in the list.
					if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(checkedPrinter.Machineid))
					{
						PrinterModel model = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];
						if (!Equals(model.GetPort(), address))
						{
							if (model.SetPort(address))
							{
								if (model.ConnectionStatus != PrinterConnectStatusEnum.Disconnect)
								{
									_ = await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.AutoReconnect, true);
								}
							}
						}
					}
					else
					{
						// On success the candidate leaves the list, an Unsupported setting is
						// noted in the alert, and AutoReconnect is requested. On failure a failure
						// line is added.
						bool result = await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, address, checkedPrinter.Dllname);
						if (result)
						{
							_ = CandidatePrinterList.Remove(checkedPrinter);
							PrinterModel model = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];

							if (model.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
							{
								alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.UnsupportedMsg);
							}
							_ = await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.AutoReconnect, true);
						}
						else
						{
							alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.FailedPrinterRegistrationMsg);
						}
					}
				}
				// USB is offered wherever the register view shows it: everywhere but Mac Catalyst.
				else if (!OperatingSystem.IsMacCatalyst() && !string.IsNullOrEmpty(checkedPrinter.Port))
				{
					// Same displacement as the network path, with the port cleared to an empty
					// string. There is no branch for an already-registered printer here, so
					// RegisterPrinter is always called.
					foreach (var item in DIContainer.PrinterCommanderInstance().PrinterList)
					{
						if (Equals(item.Value.GetPort(), checkedPrinter.Port) && !Equals(item.Key, checkedPrinter.Machineid))
						{
							item.Value.SetPort(string.Empty);
							if (item.Value.ConnectionStatus != PrinterConnectStatusEnum.Disconnect)
							{
								item.Value.ConnectionStatus = PrinterConnectStatusEnum.ErrorDisconnect;
							}
						}
					}
					bool result = await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, checkedPrinter.Port, checkedPrinter.Dllname);
					if (result)
					{
						_ = CandidatePrinterList.Remove(checkedPrinter);
						PrinterModel model = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];
						if (model.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
						{
							alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.UnsupportedMsg);
						}
						_ = await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.AutoReconnect, true);
					}
					else
					{
						alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.FailedPrinterRegistrationMsg);
					}
				}
                else if (!OperatingSystem.IsMacCatalyst())
                {
                    // An empty Port fails here. On Mac Catalyst a Port that is not an IP address
                    // produces no message at all.
                    alertText.Add(checkedPrinter.Machineid + ": " + BrivaVo.ConnectHub3.Maui.Properties.Resources.FailedPrinterRegistrationMsg);
                }
            }

			// Messages are joined one per line, so two failures show as two lines in a single
			// alert.
			if(0 < alertText.Count)
			{
				_displayAlert?.Invoke("", string.Join("\r\n", alertText), "OK");
			}
		}
		catch (Exception e)
		{
			// Any exception gives a generic alert and a log entry, then falls through to closing
			// the popup.
			_displayAlert?.Invoke("", BrivaVo.ConnectHub3.Maui.Properties.Resources.MemoryLeakMsg ?? "", "OK");
			Log.logger.Info("RegisterPrinterError: " + e.Message);
		}

		// The popup closes whether or not registration succeeded, so the register button is not
		// shown again. The register view registers through this with no popup.
		IsVisibleRegisterButton = false;
		IsVisibleProcessingIcon = false;
		// With no popup, a completed task is awaited instead.
		_ = await (_popup?.CloseAsync() ?? Task.FromResult(false));
	}

	[RelayCommand]
	public async Task RegisterButton()
	{
		await RegisterPrinterAsync();
	}

	[RelayCommand]
	public async Task CancelButton()
	{
		_ = await _popup.CloseAsync();
	}

	/// <summary>
	/// The devices of a search (DLLManager.EVLEBEXSearchBymDNS results) that this popup offers:
	/// those neither registered nor offered before. They are recorded in
	/// EventScheduler.AutoFoundDevices (a JSON array of machine ids), so each is offered once.
	/// </summary>
	public static List<CandidatePrinter> NewlyFoundDevices(JArray found)
	{
		// If AutoFoundDevices is null, empty or invalid JSON, the list of offered ids starts
		// empty.
		var scheduler = DIContainer.EventSchedulerInstance();
		var shown = new List<string>();
		try
		{
			shown = JsonConvert.DeserializeObject<List<string>>(scheduler.AutoFoundDevices ?? string.Empty) ?? shown;
		}
		catch (JsonException)
		{
		}

		var newDevices = new List<CandidatePrinter>();
		foreach (JToken device in found)
		{
			CandidatePrinter printer = CandidatePrinter.FromSearchResult(device);
			// Candidates with an empty machine id are skipped. Adding to shown also drops repeats
			// within the same result array.
			if (!string.IsNullOrEmpty(printer.Machineid) && !shown.Contains(printer.Machineid) && !DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(printer.Machineid))
			{
				shown.Add(printer.Machineid);
				newDevices.Add(printer);
			}
		}
		// The record is rewritten only when at least one new device was found.
		if (0 < newDevices.Count)
		{
			scheduler.AutoFoundDevices = JsonConvert.SerializeObject(shown);
		}
		return newDevices;
	}

	public partial class CandidatePrinter : ViewModel
	{
		private readonly string _machineid;
		private readonly string _version;
		private readonly string _dllname;
		private readonly string _port;

		/// <summary>
		/// IsCheck follows the row's checkbox. IsEnable is cleared during registration and restored
		/// only when nothing was checked.
		/// </summary>
		[ObservableProperty]
		bool _isCheck;

		[ObservableProperty]
		bool _isEnable = true;

		public CandidatePrinter(string machineid, string version, string dllname, string port, bool isEnable = true)
		{
			_machineid = machineid;
			_version = version;
			_dllname = dllname;
			_port = port;
			_isEnable = isEnable;
		}

		public string Machineid
		{
			get { return _machineid; }
		}
		public string Version
		{
			get { return _version; }
		}

		public string Dllname
		{
			get { return _dllname; }
		}
		public string Port
		{
			get { return _port; }
		}

		/// <summary>
		/// A candidate from one result of DLLManager.EVLEBEXSearch or EVLEBEXSearchBymDNS.
		/// </summary>
		public static CandidatePrinter FromSearchResult(JToken found)
		{
			// A missing machineid becomes an empty string, which NewlyFoundDevices rejects. Port
			// comes from the ipaddress key, and a missing version or port later fails
			// registration.
			return new CandidatePrinter(found["machineid"]?.ToString() ?? string.Empty, found["version"]?.ToString(), found["dllname"]?.ToString(), found["ipaddress"]?.ToString());
		}
	}
}
