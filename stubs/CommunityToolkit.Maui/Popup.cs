// Stand-in for CommunityToolkit.Maui (not served by any registry here): Popup and the Page extensions that show it.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui.Views;

/// <summary>A view shown over a page as a modal page; usable as a XAML root with one content child.</summary>
[ContentProperty(nameof(Content))]
public class Popup : ContentView
{
	public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.White,
		propertyChanged: (b, _, n) => ((Popup)b).BackgroundColor = (Color)n);

	public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), Size.Zero,
		propertyChanged: (b, _, n) => ((Popup)b).ApplySize((Size)n));

	public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty = BindableProperty.Create(
		nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

	TaskCompletionSource<object?>? _pending;
	ContentPage? _host;
	IDispatcher? _dispatcher;

	public Popup() => BackgroundColor = Color;

	/// <summary>Background colour of the popup itself (applied to BackgroundColor).</summary>
	public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

	/// <summary>Requested size; a non-zero width or height becomes WidthRequest / HeightRequest.</summary>
	public Size Size { get => (Size)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

	/// <summary>Whether the user may dismiss it without a button (here: the hardware back button), with a null result.</summary>
	public bool CanBeDismissedByTappingOutsideOfPopup
	{
		get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
		set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
	}

	/// <summary>Closes the popup without waiting, with a null result; see <see cref="CloseAsync"/>.</summary>
	public void Close() => _ = CloseAsync();

	/// <summary>Pops the popup's modal page and completes ShowPopupAsync with <paramref name="result"/>.
	/// Returns false (and does nothing) when the popup is not shown, e.g. closed twice or never shown.</summary>
	public async Task<bool> CloseAsync(object? result = null)
	{
		var pending = Interlocked.Exchange(ref _pending, null);
		if (pending is null)
			return false;
		var host = _host;
		_host = null;
		try
		{
			if (host is not null)
				await OnUi(_dispatcher, async () =>
				{
					var stack = host.Navigation.ModalStack;
					if (stack.Count > 0 && ReferenceEquals(stack[^1], host))
						await host.Navigation.PopModalAsync(false);
					host.Content = null; // detach, so the popup can be shown again
				});
		}
		finally
		{
			pending.TrySetResult(result);
		}
		return true;
	}

	internal async Task<object?> ShowOn(Page page)
	{
		var pending = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (Interlocked.CompareExchange(ref _pending, pending, null) is { } already)
			return await already.Task; // already on screen
		_dispatcher = page.Dispatcher;
		await OnUi(_dispatcher, () =>
		{
			_host = new HostPage(this);
			return page.Navigation.PushModalAsync(_host, false);
		});
		return await pending.Task;
	}

	void ApplySize(Size size)
	{
		if (size.Width > 0) WidthRequest = size.Width;
		if (size.Height > 0) HeightRequest = size.Height;
	}

	static Task OnUi(IDispatcher? dispatcher, Func<Task> action) =>
		dispatcher is { IsDispatchRequired: true } ? dispatcher.DispatchAsync(action) : action();

	sealed class HostPage : ContentPage
	{
		readonly Popup _popup;

		public HostPage(Popup popup)
		{
			_popup = popup;
			BackgroundColor = Color.FromRgba(0, 0, 0, 0.4);
			Content = popup;
		}

		protected override bool OnBackButtonPressed()
		{
			if (_popup.CanBeDismissedByTappingOutsideOfPopup)
				_popup.Close();
			return true;
		}
	}
}

/// <summary>Shows popups over a page.</summary>
public static class PopupExtensions
{
	/// <summary>Shows the popup and returns at once.</summary>
	public static void ShowPopup(this Page page, Popup popup) => _ = page.ShowPopupAsync(popup);

	/// <summary>Shows the popup and completes with the result passed to CloseAsync (null for Close).</summary>
	public static Task<object?> ShowPopupAsync(this Page page, Popup popup)
	{
		ArgumentNullException.ThrowIfNull(page);
		ArgumentNullException.ThrowIfNull(popup);
		return popup.ShowOn(page);
	}
}
