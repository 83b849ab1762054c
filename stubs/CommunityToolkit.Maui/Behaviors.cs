// Stand-in for CommunityToolkit.Maui (not served by any registry here): SetFocusOnEntryCompletedBehavior.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>Attached property: when the Entry it is set on raises Completed, NextElement gets the focus.</summary>
public static class SetFocusOnEntryCompletedBehavior
{
	public static readonly BindableProperty NextElementProperty = BindableProperty.CreateAttached(
		"NextElement", typeof(VisualElement), typeof(SetFocusOnEntryCompletedBehavior), null,
		propertyChanged: OnNextElementChanged);

	public static VisualElement? GetNextElement(BindableObject view) => (VisualElement?)view.GetValue(NextElementProperty);

	public static void SetNextElement(BindableObject view, VisualElement? value) => view.SetValue(NextElementProperty, value);

	static void OnNextElementChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is not Entry entry)
			return;
		entry.Completed -= OnCompleted;
		if (newValue is not null)
			entry.Completed += OnCompleted;
	}

	static void OnCompleted(object? sender, EventArgs e)
	{
		if (sender is BindableObject entry)
			GetNextElement(entry)?.Focus();
	}
}
