/*
 * Gives a MAUI element on Mac Catalyst a custom mouse cursor. The element's native view gets a
 * hover gesture recognizer that sets an AppKit cursor when the pointer enters and restores the
 * arrow when it leaves. Calling it again first removes the recognizer added before, so recognizers
 * do not pile up.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using BrivaVo.ConnectHub3.Maui.Utility;
using System;
using System.Linq;
using UIKit;

namespace BrivaVo.ConnectHub3.Maui.Platforms.MacCatalyst;

public static class CursorExtensions
{

    public static void SetCustomCursor(this VisualElement visualElement, CursorIcon cursor, IMauiContext mauiContext)
    {
        // Throws ArgumentNullException before the element is converted to its platform view.
        ArgumentNullException.ThrowIfNull(mauiContext, nameof(mauiContext));

        var view = visualElement.ToPlatform(mauiContext);
        if (view.GestureRecognizers != null)
        {
            // Only the private subclass is removed, so gesture recognizers added elsewhere stay on
            // the view.
            foreach (var existingPointerUIHoverGestureRecognizer in view.GestureRecognizers.OfType<PointerUIHoverGestureRecognizer>())
            {
                view.RemoveGestureRecognizer(existingPointerUIHoverGestureRecognizer);
            }
        }
        view.AddGestureRecognizer(new PointerUIHoverGestureRecognizer((r) =>
        {
            switch (r.State)
            {
#pragma warning disable CA1416
                case UIGestureRecognizerState.Began:
                    {
                        var cur = GetNSCursor(cursor);
                        cur.Set();
                    }
                    break;
                case UIGestureRecognizerState.Ended:
                    AppKit.NSCursor.ArrowCursor.Set();
                    break;
#pragma warning restore CA1416
                default:
                    break;
            }
        }));
    }

    /// <summary>
    /// Hand maps to the open hand, SizeAll to resize-up and Wait to operation-not-allowed; any
    /// unlisted icon falls back to the arrow.
    /// </summary>
    static AppKit.NSCursor GetNSCursor(CursorIcon cursor) => cursor switch
    {
        CursorIcon.Hand => AppKit.NSCursor.OpenHandCursor,
        CursorIcon.IBeam => AppKit.NSCursor.IBeamCursor,
        CursorIcon.Cross => AppKit.NSCursor.CrosshairCursor,
        CursorIcon.Arrow => AppKit.NSCursor.ArrowCursor,
        CursorIcon.SizeAll => AppKit.NSCursor.ResizeUpCursor,
        CursorIcon.Wait => AppKit.NSCursor.OperationNotAllowedCursor,
        _ => AppKit.NSCursor.ArrowCursor
    };

    /// <summary>
    /// A distinct subclass marks the recognizers this method owns, which lets the removal step find
    /// them.
    /// </summary>
    class PointerUIHoverGestureRecognizer(Action<UIHoverGestureRecognizer> action) : UIHoverGestureRecognizer(action)
    {
    }
}
