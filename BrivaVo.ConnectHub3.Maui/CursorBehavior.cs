using BrivaVo.ConnectHub3.Maui.Utility;

namespace BrivaVo.ConnectHub3.Maui;

/// <summary>
/// Attached property that sets the mouse cursor shown over a control. Only Mac Catalyst applies
/// it; elsewhere the value is kept and nothing changes.
/// </summary>
public static class CursorBehavior
{
  public static readonly BindableProperty CursorProperty = BindableProperty.CreateAttached("Cursor", typeof(CursorIcon), typeof(CursorBehavior), CursorIcon.Arrow, propertyChanged: CursorChanged);

  public static CursorIcon GetCursor(BindableObject view) => (CursorIcon)view.GetValue(CursorProperty);

  public static void SetCursor(BindableObject view, CursorIcon value) => view.SetValue(CursorProperty, value);

  static void CursorChanged(BindableObject bindable, object oldValue, object newValue)
  {
#if MACCATALYST
    if (bindable is not VisualElement element)
    {
      return;
    }
    // The platform view exists only once the element has a handler.
    void Apply()
    {
      if (element.Handler?.MauiContext is IMauiContext context)
      {
        Platforms.MacCatalyst.CursorExtensions.SetCustomCursor(element, (CursorIcon)newValue, context);
      }
    }
    element.HandlerChanged += (s, e) => Apply();
    Apply();
#endif
  }
}
