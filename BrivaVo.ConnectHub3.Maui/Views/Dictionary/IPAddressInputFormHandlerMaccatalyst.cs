/*
 * Builds the Mac Catalyst native control for an IP address: a UIView holding four UITextField
 * segments with three "." labels between them, laid out side by side at fixed sizes. Text typed
 * into a segment is cut down to at most three digits, kept in the handler's four segment strings,
 * and joined by InsertIPAddressProperty into an IPAddress written to the virtual view. In the
 * other direction, MapIPAddress copies the view's address bytes into the fields. The shared Input
 * flag marks changes the handler makes itself, so the mapper and the edit handlers skip work they
 * would otherwise repeat. Focus moves to the next segment when one is full or its value is above
 * 25, and to the previous one when a segment is emptied.
 */
namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

using System;
using System.Net;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using NLog;
using UIKit;

/// <summary>
/// IP Address Input Form Maccatalyst
/// </summary>
public class IPAddressInputFormHandlerMaccatalyst : ViewHandler<IIPAddressInputForm, UIView>
{
    /// <summary>
    /// The mapper
    /// </summary>
    public static IPropertyMapper<IIPAddressInputForm, IPAddressInputFormHandlerMaccatalyst> Mapper = new PropertyMapper<IIPAddressInputForm, IPAddressInputFormHandlerMaccatalyst>(ViewMapper)
    {
        [nameof(IIPAddressInputForm.IPAddress)] = MapIPAddress,
        [nameof(IIPAddressInputForm.IsReadOnly)] = MapIsReadOnly,
        ["IsVisible"] = MapIsVisible,
        [nameof(IIPAddressInputForm.FormSize)] = MapFormSize,
        [nameof(IIPAddressInputForm.DotSize)] = MapDotSize,
        [nameof(IIPAddressInputForm.SegmentFontSize)] = MapSegmentFontSize,
        [nameof(IIPAddressInputForm.SegmentHeight)] = MapSegmentHeightSize,
        [nameof(IIPAddressInputForm.SegmentWidth)] = MapSegmentWidthSize,
        [nameof(IIPAddressInputForm.SegmentPadding)] = MapSegmentPaddingSize,
        [nameof(IIPAddressInputForm.IsFocusedFirstSegment)] = MapIsFocusedFirstSegment,
    };

    /// <summary>
    /// The command mapper
    /// </summary>
    public static CommandMapper<IIPAddressInputForm, IPAddressInputFormHandlerMaccatalyst> CommandMapper = new(ViewCommandMapper);

    /// <summary>
    /// Gets or sets the first segument.
    /// </summary>
    private string FirstSegument { get; set; } = "0";

    /// <summary>
    /// Gets or sets the second segument.
    /// </summary>
    private string SecondSegument { get; set; } = "0";

    /// <summary>
    /// Gets or sets the third segument.
    /// </summary>
    private string ThirdSegument { get; set; } = "0";

    /// <summary>
    /// Gets or sets the fourth segument.
    /// </summary>
    private string FourthSegument { get; set; } = "0";

    /// <summary>
    /// Gets or sets a value indicating whether it is input.
    /// </summary>
    public bool Input { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="IPAddressInputFormHandlerMaccatalyst"/> class.
    /// </summary>
    public IPAddressInputFormHandlerMaccatalyst()
        : base(Mapper, CommandMapper)
    {
    }

    /// <summary>
    /// Maps the IP address.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapIPAddress(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
        // When an edit handler writes VirtualView.IPAddress, the property change reaches this
        // mapper while Input is still set. Returning here keeps the fields the user is typing in
        // from being overwritten with the re-rendered bytes.
        if (handler.Input)
        {
            return;
        }

        // Raising the flag makes any EditingChanged that does fire during the writes below take
        // the record-only branch instead of the normalizing one.
        handler.Input = true;

        // Text set from code raises no EditingChanged, so the segments are stored here too.
        handler.FirstSegument = ((UITextField)handler.PlatformView.Subviews[0]).Text = view.IPAddress.GetAddressBytes()[0].ToString();
        handler.SecondSegument = ((UITextField)handler.PlatformView.Subviews[2]).Text = view.IPAddress.GetAddressBytes()[1].ToString();
        handler.ThirdSegument = ((UITextField)handler.PlatformView.Subviews[4]).Text = view.IPAddress.GetAddressBytes()[2].ToString();
        handler.FourthSegument = ((UITextField)handler.PlatformView.Subviews[6]).Text = view.IPAddress.GetAddressBytes()[3].ToString();

        // Cleared so that later user edits are normalized and pushed to the view again.
        handler.Input = false;
    }

    /// <summary>
    /// Maps the is read only.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapIsReadOnly(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
        // Read-only only stops touch input on the four text fields, not on the dot labels. The
        // indexes depend on the order of AddSubview calls in CreatePlatformView.
        handler.PlatformView.Subviews[0].UserInteractionEnabled = !view.IsReadOnly;
        handler.PlatformView.Subviews[2].UserInteractionEnabled = !view.IsReadOnly;
        handler.PlatformView.Subviews[4].UserInteractionEnabled = !view.IsReadOnly;
        handler.PlatformView.Subviews[6].UserInteractionEnabled = !view.IsReadOnly;
    }

    /// <summary>
    /// Maps the is visible.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapIsVisible(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
        // Hiding the view collapses its requested size to 0 by 0. Showing it again restores the
        // native frame size, which with the default sizes is 230 by 50.
        if (view is VisualElement visualElement)
        {
            // The native frame is read on every visibility change, so the restored size follows
            // whatever frame the container view has at that moment.
            visualElement.WidthRequest = visualElement.IsVisible ? handler.PlatformView.Frame.Width : 0;
            visualElement.HeightRequest = visualElement.IsVisible ? handler.PlatformView.Frame.Height : 0;
        }
    }

    /// <summary>
    /// Maps the size of the form.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapFormSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the size of the dot.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapDotSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the size of the segment font.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapSegmentFontSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the height of the segment.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapSegmentHeightSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the width of the segment.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapSegmentWidthSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the size of the segment padding.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapSegmentPaddingSize(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
    }

    /// <summary>
    /// Maps the is focused first segment.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapIsFocusedFirstSegment(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
        // Only a true value acts. Setting the property back to false leaves focus where it is.
        if (view.IsFocusedFirstSegment)
        {
            handler.PlatformView.Subviews[0].Focus(new FocusRequest());
        }
    }

    /// <summary>
    /// Creates the platform view.
    /// </summary>
    /// <returns>The UIView</returns>
    protected override UIView CreatePlatformView()
    {
        // The container whose Subviews list the mappers index into. It is returned as the platform
        // view.
        var parent = new UIView();

        var firstSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var firstDot = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var secondSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var secondDot = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var thirdSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var thirdDot = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var fourthSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };

        // Insertion order fixes the Subviews indexes: segments at 0, 2, 4 and 6, dots at 1, 3 and
        // 5. Reordering these calls breaks MapIPAddress, MapIsReadOnly and
        // MapIsFocusedFirstSegment.
        parent.AddSubview(firstSegment);
        parent.AddSubview(firstDot);
        parent.AddSubview(secondSegment);
        parent.AddSubview(secondDot);
        parent.AddSubview(thirdSegment);
        parent.AddSubview(thirdDot);
        parent.AddSubview(fourthSegment);

        // Set the frame
        var formSize = (double)IPAddressInputForm.FormSizeProperty.DefaultValue;
        // Sizes come from the bindable properties' default values, not from the instance, so
        // FormSize and DotSize set on a view do not change this layout.
        var dotSize = (double)IPAddressInputForm.DotSizeProperty.DefaultValue;
        // With the defaults 50 and 10, segments start at x 0, 60, 120 and 180 and dots at 50, 110
        // and 170. The total width is 4 × 50 + 3 × 10 = 230.
        firstSegment.Frame = new CoreGraphics.CGRect(0, 0, formSize, formSize);
        firstDot.Frame = new CoreGraphics.CGRect(formSize, 0, dotSize, formSize);
        secondSegment.Frame = new CoreGraphics.CGRect(formSize + dotSize, 0, formSize, formSize);
        secondDot.Frame = new CoreGraphics.CGRect(formSize + dotSize + formSize, 0, dotSize, formSize);
        thirdSegment.Frame = new CoreGraphics.CGRect(formSize + dotSize + formSize + dotSize, 0, formSize, formSize);
        thirdDot.Frame = new CoreGraphics.CGRect(formSize + dotSize + formSize + dotSize + formSize, 0, dotSize, formSize);
        fourthSegment.Frame = new CoreGraphics.CGRect(formSize + dotSize + formSize + dotSize + formSize + dotSize, 0, formSize, formSize);
        parent.Frame = new CoreGraphics.CGRect(0, 0, formSize + dotSize + formSize + dotSize + formSize + dotSize + formSize, formSize);
        // The virtual view keeps its position but takes the same 230 by 50 size as the native
        // container, so MAUI layout matches the drawn fields.
        VirtualView.Frame = new Rect(VirtualView.Frame.X, VirtualView.Frame.Y, formSize + dotSize + formSize + dotSize + formSize + dotSize + formSize, formSize);

        // Example: typing "3a00" is cleaned to "300", which has three digits, so focus moves to
        // the second segment. Typing "26" moves on as well, because any third digit would give 260
        // or more, above 255. "25" stays, since 250 to 255 are still possible.
        firstSegment.EditingChanged += (sender, e) =>
        {
            if ((sender is UITextField tmpSegment) && (tmpSegment.Text is not null))
            {
                var segment = tmpSegment.Text;

                // The handler itself is writing text, so the raw value is only recorded, with no
                // cleaning, focus change or push to the view.
                if (this.Input)
                {
                    this.FirstSegument = segment;
                }
                else
                {
                    // Set before the text is written back below, so any event that write raises is
                    // handled by the record-only branch.
                    this.Input = true;

                    segment = System.Text.RegularExpressions.Regex.Replace(segment, "[^0-9]", string.Empty);

                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    // TrimStart lets "007" count as 7. "0" trims to an empty string, TryParse
                    // fails, and focus stays, unless three digits were typed.
                    if ((segment.Length == 3) || (int.TryParse(segment.TrimStart('0'), out var intSegment) && (intSegment > 25)))
                    {
                        _ = secondSegment.BecomeFirstResponder();
                    }

                    // Writing the cleaned text back removes non-digits and any fourth digit from
                    // the field itself, not only from the stored segment.
                    tmpSegment.Text = segment;

                    this.FirstSegument = segment;

                    // A segment like "300" fails IPAddress parsing, so the view keeps its previous
                    // address until the segment is corrected.
                    this.InsertIPAddressProperty();

                    this.Input = false;
                }
            }
        };

        // Selecting the whole text when editing begins means the first keystroke replaces the old
        // value instead of appending to it.
        firstSegment.EditingDidBegin += (sender, e) => firstSegment.SelectedTextRange = firstSegment.GetTextRange(firstSegment.BeginningOfDocument, firstSegment.EndOfDocument);

        secondSegment.EditingChanged += (sender, e) =>
        {
            if ((sender is UITextField tmpSegment) && (tmpSegment.Text is not null))
            {
                var segment = tmpSegment.Text;

                if (this.Input)
                {
                    this.SecondSegument = segment;
                }
                else
                {
                    this.Input = true;

                    segment = System.Text.RegularExpressions.Regex.Replace(segment, "[^0-9]", string.Empty);

                    // An emptied segment, for example after deleting its last digit, sends focus
                    // back to the first segment, so repeated deletes walk leftward. The empty text
                    // is still stored and becomes 0 in the address.
                    if (string.IsNullOrEmpty(segment))
                    {
                        _ = firstSegment.BecomeFirstResponder();
                    }

                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    if ((segment.Length == 3) || (int.TryParse(segment.TrimStart('0'), out var intSegment) && (intSegment > 25)))
                    {
                        _ = thirdSegment.BecomeFirstResponder();
                    }

                    tmpSegment.Text = segment;

                    this.SecondSegument = segment;

                    this.InsertIPAddressProperty();

                    this.Input = false;
                }
            }
        };

        secondSegment.EditingDidBegin += (sender, e) => secondSegment.SelectedTextRange = secondSegment.GetTextRange(secondSegment.BeginningOfDocument, secondSegment.EndOfDocument);

        thirdSegment.EditingChanged += (sender, e) =>
        {
            if ((sender is UITextField tmpSegment) && (tmpSegment.Text is not null))
            {
                var segment = tmpSegment.Text;

                if (this.Input)
                {
                    this.ThirdSegument = segment;
                }
                else
                {
                    this.Input = true;

                    segment = System.Text.RegularExpressions.Regex.Replace(segment, "[^0-9]", string.Empty);

                    if (string.IsNullOrEmpty(segment))
                    {
                        // Same backward step as in the second segment, here to the second.
                        _ = secondSegment.BecomeFirstResponder();
                    }

                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    if ((segment.Length == 3) || (int.TryParse(segment.TrimStart('0'), out var intSegment) && (intSegment > 25)))
                    {
                        _ = fourthSegment.BecomeFirstResponder();
                    }

                    tmpSegment.Text = segment;

                    this.ThirdSegument = segment;

                    this.InsertIPAddressProperty();

                    this.Input = false;
                }
            }
        };

        thirdSegment.EditingDidBegin += (sender, e) => thirdSegment.SelectedTextRange = thirdSegment.GetTextRange(thirdSegment.BeginningOfDocument, thirdSegment.EndOfDocument);

        fourthSegment.EditingChanged += (sender, e) =>
        {
            if ((sender is UITextField tmpSegment) && (tmpSegment.Text is not null))
            {
                var segment = tmpSegment.Text;

                if (this.Input)
                {
                    this.FourthSegument = segment;
                }
                else
                {
                    this.Input = true;

                    segment = System.Text.RegularExpressions.Regex.Replace(segment, "[^0-9]", string.Empty);

                    if (string.IsNullOrEmpty(segment))
                    {
                        // Emptying the last segment returns focus to the third.
                        _ = thirdSegment.BecomeFirstResponder();
                    }

                    // As the last segment it has no forward jump. Input is only cleaned and cut to
                    // three digits.
                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    tmpSegment.Text = segment;

                    this.FourthSegument = segment;

                    this.InsertIPAddressProperty();

                    this.Input = false;
                }
            }
        };

        fourthSegment.EditingDidBegin += (sender, e) => fourthSegment.SelectedTextRange = fourthSegment.GetTextRange(fourthSegment.BeginningOfDocument, fourthSegment.EndOfDocument);

        return parent;
    }

    /// <summary>
    /// Inserts the IP address property.
    /// </summary>
    private void InsertIPAddressProperty()
    {
        // Leading zeros are stripped and an empty result becomes "0". So "007" gives "7", while
        // "000" and "" both give "0", and each part of the text handed to IPAddress.TryParse is a
        // plain decimal number.
        var firstSegument = this.FirstSegument.TrimStart('0');

        if (string.IsNullOrEmpty(firstSegument))
        {
            firstSegument = "0";
        }

        var secondSegument = this.SecondSegument.TrimStart('0');

        if (string.IsNullOrEmpty(secondSegument))
        {
            secondSegument = "0";
        }

        var thirdSegument = this.ThirdSegument.TrimStart('0');

        if (string.IsNullOrEmpty(thirdSegument))
        {
            thirdSegument = "0";
        }

        var fourthSegument = this.FourthSegument.TrimStart('0');

        if (string.IsNullOrEmpty(fourthSegument))
        {
            fourthSegument = "0";
        }

        var ipAddress = $"{firstSegument}.{secondSegument}.{thirdSegument}.{fourthSegument}";

        // Parsing fails when any segment exceeds 255. In that case the view's IPAddress is left
        // unchanged.
        if (IPAddress.TryParse(ipAddress, out var tmpIPAddress))
        {
            // Every caller sets Input before calling, so the mapper run triggered by this
            // assignment returns early in MapIPAddress.
            this.VirtualView.IPAddress = tmpIPAddress;
        }
    }
}
