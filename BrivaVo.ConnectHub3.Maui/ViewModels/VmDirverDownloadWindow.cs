/*
 * Fills the driver download window with one row for each entry of ProductPages.Drivers. A row's
 * link command doesn't open the browser itself; it raises OpenDownloadLink with the row's page, so
 * whoever listens to the window decides how to open it. OK only closes the popup.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// The printer drivers and the product pages they are downloaded from.
    /// </summary>
    public partial class VmDirverDownloadWindow : ViewModel
    {
        /// <summary>
        /// One driver of the list; its link asks the window to open the driver's page.
        /// </summary>
        public partial class DriverItem : ViewModel
        {
            /// <summary>
            /// Given by Initialize, it raises the window's OpenDownloadLink; when it is null, a
            /// click does nothing.
            /// </summary>
            private readonly Action<string> _open;

            public DriverItem(string driverName, string link, Action<string> open)
            {
                DriverName = driverName;
                Link = link;
                _open = open;
            }

            public string DriverName { get; }

            public string Link { get; }

            [RelayCommand]
            private void OpenLink()
            {
                _open?.Invoke(Link);
            }
        }

        /// <summary>
        /// Gives the page of a driver whose link was clicked.
        /// </summary>
        public event Action<string> OpenDownloadLink;

        [ObservableProperty] private ObservableCollection<DriverItem> _driverList = new();
        [ObservableProperty] private object _okButtonColor = "#4472C4";

        [ObservableProperty] private double _sizeL = 30;
        [ObservableProperty] private double _sizeM = 20;
        [ObservableProperty] private double _sizeS = 10;
        [ObservableProperty] private double _viewAreaHeight = 150;
        [ObservableProperty] private double _itemHeight = 30;
        [ObservableProperty] private double _itemFontSize = 15;
        [ObservableProperty] private double _buttonFontSize = 18;
        [ObservableProperty] private double _buttonHeight = 30;
        [ObservableProperty] private double _buttonWidth = 110;
        [ObservableProperty] private Thickness _margin1 = new Thickness(10, 0, 0, 0);
        [ObservableProperty] private Thickness _margin2 = new Thickness(0);

        public void Initialize()
        {
            // Replaces the whole collection rather than adding to it, so calling Initialize again
            // does not double the rows. The lambda reads OpenDownloadLink when clicked, so
            // handlers added after Initialize still get the link.
            DriverList = new ObservableCollection<DriverItem>(ProductPages.Drivers.Select(driver => new DriverItem(driver.Name, driver.Link, link => OpenDownloadLink?.Invoke(link))));
        }

        [RelayCommand]
        private void OkClicked(Popup popup)
        {
            // A null popup is ignored; OK does nothing else.
            popup?.Close();
        }
    }
}
