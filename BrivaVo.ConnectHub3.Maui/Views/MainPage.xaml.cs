/*
 * Builds the main page's code-behind. It creates the view model, makes it the binding context, and
 * answers the view model's events by queuing popups, swapping the overview panel, editing the
 * pinned-key list, navigating and opening links, posting most UI work through the dispatcher.
 * Popups share one queue that an endless loop, started in the constructor, drains one at a time.
 * The loop peeks the head, records it in nowPopup, waits until it closes and only then dequeues
 * it, which lets ClosePopup tell the shown popup from ones still waiting. Pointer enter and exit
 * handlers write hover colours into view-model properties, choosing shades from the user-selected
 * theme first and the system theme otherwise.
 */
using System.Collections.Concurrent;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using static BrivaVo.ConnectHub3.Maui.ViewModels.MainPage;

namespace BrivaVo.ConnectHub3.Maui.Views
{
	public partial class MainPage : ContentPage
	{
        #region フィールド.

        /// <summary>表示ポップアップキュー</summary>
		private ConcurrentQueue<Popup> popupQueue = new ConcurrentQueue<Popup>();

        /// <summary>ViewModel</summary>
        private readonly VmMainPage ViewModel;

        #endregion

        /// <summary>+印アイコン(灰色)</summary>
        private readonly ImageSource IconPlusGray;

        /// <summary>+印アイコン(白)</summary>
        private readonly ImageSource IconPlusWhite;

        /// <summary>+印アイコン(黒)</summary>
        private readonly ImageSource IconPlusBlack;

        /// <summary>現在表示しているポップアップウィンドウ</summary>
		private Popup nowPopup;

		/// <summary>
		/// Every view-model event is subscribed here before the popup loop starts, and the icons
		/// are loaded last. Most handlers post their work with Dispatcher.DispatchAsync, so queue,
		/// layout and navigation changes run on the page's dispatcher.
		/// </summary>
		public MainPage()
		{
			// InitializeComponent builds the XAML controls, such as OverviewHorizontalStackLayout,
			// that the handlers below touch later.
			InitializeComponent();
            ViewModel = new VmMainPage();
            // With the view model as BindingContext, the XAML bindings pick up the colour
            // properties that the pointer handlers write.
            BindingContext = ViewModel;

            // The popup is only queued here. It appears when a poll in PopupManagement finds it at
            // the head, so it waits behind any popup already queued or on screen.
            ViewModel.ShowPopup += (Popup popup) =>
			{
                Dispatcher.DispatchAsync(() => 
                {
                    popupQueue.Enqueue(popup);
                });
            };

            ViewModel.ClosePopup += (Popup popup) =>
			{
                Dispatcher.DispatchAsync(async () =>
                {
					// A popup still waiting in the queue is taken out of it, so it is never shown.
					if (popup != nowPopup)
					{
						// The queue is rebuilt without every occurrence of this instance, and the
						// order of the rest is kept. Example: [A shown, B, C] with ClosePopup(B)
						// becomes [A, C]. The loop reads the field on each poll, so it sees the
						// new queue.
						popupQueue = new ConcurrentQueue<Popup>(popupQueue.Where(queued => queued != popup));
					}
					// Closing the one on screen ends its ShowPopupAsync and lets the loop move on.
					await popup.CloseAsync(); 
                });
            };

            // The what's-new popup is built around the given url and joins the same queue, so it
            // never overlaps another popup.
            ViewModel.ShowWhatsNew += (string url) =>
			{
				Dispatcher.DispatchAsync(() => 
				{
					CheckNewWhatsNewWindow popup = new CheckNewWhatsNewWindow(url);
					popupQueue.Enqueue(popup);
				});
            };

			// The key is added only when absent, so pinnedKeys holds each key once. The list
			// refresh, with null as the search text, runs only when the set actually changed.
			ViewModel.AddPinnedKey += (string key) =>
			{
				Dispatcher.DispatchAsync(async () => 
				{
					if (!ViewModel.pinnedKeys.Contains(key))
					{
						ViewModel.pinnedKeys.Add(key);
						await ViewModel.UpdatePrinterList(null, true);
					}
				});
			};

			// This mirrors AddPinnedKey. Removing a key that is not pinned does nothing and skips
			// the refresh.
			ViewModel.RemovePinnedKey += (string key) =>
			{
				Dispatcher.DispatchAsync(async () => 
				{
					if (ViewModel.pinnedKeys.Contains(key))
					{
						ViewModel.pinnedKeys.Remove(key);
						await ViewModel.UpdatePrinterList(null,true);
					}
				});
			};

			ViewModel.CarouselNext += () =>
			{
			};

			ViewModel.CarouselPrev += () =>
			{
			};

			// Clearing before adding keeps exactly one view in the overview layout.
			ViewModel.ShowOverviewContentView += (view) =>
			{
				Dispatcher.DispatchAsync(() =>
				{
					OverviewHorizontalStackLayout.Clear();
					OverviewHorizontalStackLayout.Add(view);
				});
			};

			// These creators only assign a new view, built around the given closeView, to
			// MainPageOverviewContentView and report true. This handler itself puts nothing into
			// the layout.
			ViewModel.CreateRegisterPrinterWindow += (closeView) =>
			{
				ViewModel.MainPageOverviewContentView = new RegisterPrinterView(closeView);
				return true;
			};

			ViewModel.CreateSettingsWindow += (closeView) =>
			{
				ViewModel.MainPageOverviewContentView = new SettingContents(closeView);
				return true;
			};

			// The view is always stored, but it is shown only while OverviewFocused is false and
			// the view is not null, after which OverviewFocused becomes true. Example:
			// OpenOverView(A) shows A, then OpenOverView(B) while still focused stores B and this
			// handler leaves A in the layout.
			ViewModel.OpenOverView += (view) =>
			{
				ViewModel.MainPageOverviewContentView = view;
				if (ViewModel.OverviewFocused == false && ViewModel.MainPageOverviewContentView != null)
				{
					ViewModel.ShowOverviewContentView?.Invoke(ViewModel.MainPageOverviewContentView);
					ViewModel.OverviewFocused = true;
				}
			};

			// The browser is opened only when Network.IsConnectedNetwork reports a connection
			// through a short-lived HttpClient, which is disposed when the lambda ends. Any
			// exception from OpenAsync is swallowed, so a failed launch does nothing visible.
			ViewModel.OpenWhatsNewInBrowser += (link) =>
			{
				Dispatcher.DispatchAsync(async () => 
				{
					using HttpClient httpClient = new HttpClient { BaseAddress = new Uri(CloudAddress.Resolve("https://clients3.google.com/generate_204")) };
					if ( await Network.IsConnectedNetwork(httpClient) )
					{
						try { await Browser.Default.OpenAsync(link); } catch { };
					}
				});
			};

			// The returned task is not awaited. The loop keeps polling for the page's lifetime
			// while the constructor goes on wiring the remaining events.
			PopupManagement();

			// Selecting a printer from the list is passed back to the view model by machineid on
			// the dispatcher.
			ViewModel.ShowCarouselFromList += (machineid) =>
			{
				Dispatcher.DispatchAsync(() =>
				{
					ViewModel.ShowSelectedPrinter(machineid);
				});
            };

            // Reloading goes back to the view model with the given machineid, again on the
            // dispatcher.
            ViewModel.ReloadCarouselView += (machineid) =>
            {
                Dispatcher.DispatchAsync(() =>
                {
                    ViewModel.ReloadCarousel(machineid);
                });
            };

            // The route string goes straight to Shell navigation, and the await completes when
            // GoToAsync does.
            ViewModel.SwitchPage += (page) =>
            {
                Dispatcher.DispatchAsync(async () =>
                {
                    await Shell.Current.GoToAsync(page);
                });
            };

            // The update popup's own ShowRebootWarningWindow is forwarded to
            // ViewModel.RequestRestart, so a restart request from that popup reaches the main view
            // model. The popup then waits in the shared queue.
            ViewModel.ShowUpdateWindow += (action) =>
            {
                Dispatcher.DispatchAsync(() =>
                {
                    CheckUpdateWindow popup = new CheckUpdateWindow(action);
                    popup.viewmodel.ShowRebootWarningWindow += ViewModel.RequestRestart;
                    popupQueue.Enqueue(popup);
                });
            };

            // The reboot warning is queued like any other popup, so it shows only after whatever
            // popup is ahead of it closes.
            ViewModel.ShowRebootWarningWindow += (action) =>
            {
                Dispatcher.DispatchAsync(() =>
                {
                    RebootWarningWindow popup = new RebootWarningWindow(action);
                    popupQueue.Enqueue(popup);
                });
            };

            // +印アイコン.

            IconPlusBlack = ImageSource.FromStream(() => new MemoryStream(Properties.Resources.Icon_Plus_Black));
            // Each FromStream factory wraps the resource bytes in a new MemoryStream every time
            // the image source is opened.
            IconPlusWhite = ImageSource.FromStream(() => new MemoryStream(Properties.Resources.Icon_Plus_White));
            IconPlusGray = ImageSource.FromStream(() => new MemoryStream(Properties.Resources.Icon_Plus_Gray));
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // Initialization is delegated entirely to the view model, and the caller decides when
            // it runs.
            ViewModel.Initialize();
        }

		/// <summary>
		/// popupキューからポップアップを表示するためのループ管理処理
		/// </summary>
		/// <returns>管理処理を非同期に処理するためのタスク</returns>
		private async Task PopupManagement()
		{
			// Example: with queue [A, B], A is shown. When A closes it is dequeued, and after the
			// 500 ms pause the next poll shows B. The loop has no exit.
			while(true)
			{
				Popup popup;
				// While the application is closing, nothing new is shown, and queued popups stay
				// in the queue untouched.
				if (ConnectHub3.Core.Application.IsAppClosing == false && popupQueue.TryPeek(out popup) )
				{
					// nowPopup is set before the await, so a ClosePopup for this instance closes
					// it on screen instead of filtering it out of the queue.
					nowPopup = popup;

					await this.ShowPopupAsync(popup);
					// The popup stays at the head while it is shown and is removed only after
					// ShowPopupAsync returns. Filtering in ClosePopup skips the shown instance and
					// keeps the order, so the head is still the popup just shown.
					popupQueue.TryDequeue(out popup);
				}
				// A fixed 500 ms pause follows every pass. It bounds how quickly a newly queued
				// popup appears and spaces back-to-back popups apart.
				await Task.Delay(500);
			}
		}

        /// <summary>
        /// 検索欄のテキストが入力された時の処理.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">TextChangedEventArgsクラスのオブジェクト</param>
        private void SearchEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // 入力値を与えて登録機器一覧更新を呼ぶ.
            ViewModel.UpdatePrinterList(e.NewTextValue);
        }

		/// <summary>
		/// コンテキストメニュー開閉.
		/// </summary>
		/// <param name="sender">イベントの発生源オブジェクト</param>
		/// <param name="e">TappedEventArgsクラスのオブジェクト</param>
        private void ContextMenu_Clicked(object sender, TappedEventArgs e)
        {
		}

#region マウスイベント.

        /// <summary>
        /// [Add Device]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnAddDeviceButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            // Hover colouring follows one pattern: enter writes the theme shade from
            // GetControlColor into the bound property, and exit resets it to Transparent.
            ViewModel.AddDeviceButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [Add Device]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnAddDeviceButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.AddDeviceButtonColor = Colors.Transparent;
        }        
        
        /// <summary>
        /// [Setting]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnSettingsButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.SettingsButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [Setting]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnSettingsButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.SettingsButtonColor = Colors.Transparent;

        }        

        /// <summary>
        /// [Firmware Update] ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnFirmwareUpdateButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.FirmwareUpdateButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [Firmware Update] ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnFirmwareUpdateButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.FirmwareUpdateButtonColor = Colors.Transparent;
        }        

        /// <summary>
        /// アカウントアイコンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnAccountIconPointerEnterd(object sender, PointerEventArgs e)
        {
            // The account icon uses fixed greens, lighter on hover, instead of the theme shades.
            ViewModel.AccountIconColor = Colors.LightGreen;
        }        

        /// <summary>
        /// アカウントアイコンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnAccountIconPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.AccountIconColor = Colors.Green;
        }        

        /// <summary>
        /// [UserSetting]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUserSettingsButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.UserSettingsButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [UserSetting]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUserSettingsButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.UserSettingsButtonColor = Colors.Transparent;
        }        

        /// <summary>
        /// [カルーセル表示に切り替え]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnCarouselViewButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.CarouselViewButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [カルーセル表示に切り替え]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnCarouselViewButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.CarouselViewButtonColor = Colors.Transparent;
        }

        /// <summary>
        /// [リスト表示に切り替え]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnListViewButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.ListViewButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [リスト表示に切り替え]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnListViewButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.ListViewButtonColor = Colors.Transparent;
        }

        /// <summary>
        /// リストの、ピン止め機器画像の、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnPinnedMachineImagePointerEnterd(object sender, PointerEventArgs e)
        {
            // The hover target is the ImageButton whose BindingContext is a PrinterListItem. Other
            // senders or contexts leave every colour unchanged.
            if (sender is ImageButton button)
            {
                if (button == null)
                {
                    return;
                }

                if (button.BindingContext is PrinterListItem printerItem)
                {
                    // The item is matched by Machineid in PrinterListForShowingPinned, and that
                    // entry's MachineImageColor is changed. When no entry has the id, nothing
                    // happens.
                    var changeItem = ViewModel.PrinterListForShowingPinned.Find(item => item.Machineid == printerItem.Machineid);
                    if (changeItem != null)
                    {
                        changeItem.MachineImageColor = GetControlColor();
                    }
                }
            }
        }        

        /// <summary>
        /// リストの、ピン止め画像の、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnPinnedMachineImagePointerExited(object sender, PointerEventArgs e)
        {
            if (sender is ImageButton button)
            {
                if(button == null)
                {
                    return;
                }

                if (button.BindingContext is PrinterListItem printerItem)
                {
                    // Exit restores Transparent on the same pinned-list entry, found by the same
                    // Machineid match.
                    var changeItem = ViewModel.PrinterListForShowingPinned.Find(item => item.Machineid == printerItem.Machineid);
                    if (changeItem != null)
                    {
                        changeItem.MachineImageColor = Colors.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// リストの、ピン止めしていない機器画像の、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUnPinnedMachineImagePointerEnterd(object sender, PointerEventArgs e)
        {
            if (sender is ImageButton button)
            {
                if (button == null)
                {
                    return;
                }

                if (button.BindingContext is PrinterListItem printerItem)
                {
                    // Unpinned images look up their entry in PrinterListForShowing instead of the
                    // pinned list, matching by Machineid in the same way.
                    var changeItem = ViewModel.PrinterListForShowing.Find(item => item.Machineid == printerItem.Machineid);
                    if (changeItem != null)
                    {
                        changeItem.MachineImageColor = GetControlColor();
                    }
                }
            }
        }

        /// <summary>
        /// リストの、ピン止めしていない機器の[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUnPinnedMachineImagePointerExited(object sender, PointerEventArgs e)
        {
            if (sender is ImageButton button)
            {
                if( button == null )
                {   
                    return;
                }

                if (button.BindingContext is PrinterListItem printerItem)
                {
                    // Exit clears the colour of the unpinned-list entry found by Machineid, and an
                    // id with no match does nothing.
                    var changeItem = ViewModel.PrinterListForShowing.Find(item => item.Machineid == printerItem.Machineid);
                    if (changeItem != null)
                    {
                        changeItem.MachineImageColor = Colors.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// [NextMachineButton]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnNextMachineButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.NextMachineButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [NextMachineButton]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnNextMachineButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.NextMachineButtonColor= Colors.Transparent;
        }        

        /// <summary>
        /// [PrevMachineButton]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnPrevMachineButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            ViewModel.PrevMachineButtonColor = GetControlColor();
        }        

        /// <summary>
        /// [PrevMachineButton]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnPrevMachineButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.PrevMachineButtonColor= Colors.Transparent;
        }

        /// <summary>
        /// [Sign Outボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnSignOutButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            // Sign Out uses the lighter pair from GetControlLightColor instead of GetControlColor.
            ViewModel.SignOutButtonColor = GetControlLightColor();
        }        

        /// <summary>
        /// [Sign Out]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnSignOutButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.SignOutButtonColor = Colors.Transparent;
        }

        /// <summary>
        /// コントロールカラーを取得する.
        /// </summary>
        /// <returns>コントロールカラー</returns>
        private object GetControlColor()
        {
            // テーマがライトテーマならライトグレーを返す。
            if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                // An explicit UserAppTheme wins over the system theme. Light gives "#F0F0F0" and
                // Dark gives "#404040".
                return "#F0F0F0";
            }
            else if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                return "#404040";
            }

            // システム設定がライトテーマならライトグレーを返す。
            if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                // Only when no user theme is chosen does the system theme decide, and anything but
                // Light gives the dark grey. Example: UserAppTheme Unspecified with system Dark
                // returns "#404040".
                return "#F0F0F0";
            }
            else
            {
                return "#404040";
            }
        }

        /// <summary>
        /// ライトコントロールカラーを取得する.
        /// </summary>
        /// <returns>ライトコントロールカラー</returns>
        private object GetControlLightColor()
        {
            // テーマがライトテーマならライトグレーを返す。
            if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                // The theme is resolved in the same order as GetControlColor, with a lighter pair:
                // "#E2E2E2" for Light and "#595959" for Dark.
                return "#E2E2E2";
            }
            else if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                return "#595959";
            }

            // システム設定がライトテーマならライトグレーを返す。
            if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                // With no user theme, a Light system theme gives "#E2E2E2", and every other case
                // falls through to "#595959".
                return "#E2E2E2";
            }
            else
            {
                return "#595959";
            }
        }

        /// <summary>
        /// [Update Details]ボタンの、[MouseEnter]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUpdateDetailsButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            // The details button uses a fixed grey on hover and white on exit, whatever the theme.
            ViewModel.DetailsButtonColor = "#a4a4a4";
        }

        /// <summary>
        /// [Update Details]ボタンの、[MouseExited]ハンドラ.
        /// </summary>
        /// <param name="sender">イベントの発生源オブジェクト</param>
        /// <param name="e">PointerEventArgsクラスのオブジェクト</param>
        private void OnUpdateDetailsButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.DetailsButtonColor = Colors.White;
        }

        #endregion

        /// <summary>
        /// コンテントページとして準備完了して読み込んだ ときに発生するイベントのハンドラ。
        /// </summary>
        /// <param name="sender">イベントのソース</param>
        /// <param name="e">イベント データ</param>
        private void ContentPage_Loaded(object sender, EventArgs e)
        {
            var scale = 1.0;
            var dens = DeviceDisplay.MainDisplayInfo.Density;

            scale = 1.2;
            dens = 1.0;

            // The minimum and maximum are set to the same values, so the window cannot be resized.
            // With scale 1.2 and dens 1.0, the width is 1050 × 1.2 / 1.0 = 1260 and the height is
            // 730 × 1.2 / 1.0 = 876.
            Window.MinimumWidth = 1050 * scale / dens;
            Window.MaximumWidth = 1050 * scale / dens;
            Window.MinimumHeight = 730 * scale / dens;
            Window.MaximumHeight = 730 * scale / dens;
        }

        /// <summary>
        /// マウス移動が検知された時に発生するイベント.
        /// </summary>
        /// <param name="sender">イベント発生兀</param>
        /// <param name="e">引数</param>
        private void MainPage_PointerMoved(object sender, PointerEventArgs e)
        {
            // Every pointer move over the page is reported to the view model, with no position
            // passed along.
            ViewModel.OnMouseMoveBeforeAppClosing();
        }
    }
}
