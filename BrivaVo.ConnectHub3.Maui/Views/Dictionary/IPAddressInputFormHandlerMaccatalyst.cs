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
        if (handler.Input)
        {
            return;
        }

        handler.Input = true;

        // Text set from code raises no EditingChanged, so the segments are stored here too.
        handler.FirstSegument = ((UITextField)handler.PlatformView.Subviews[0]).Text = view.IPAddress.GetAddressBytes()[0].ToString();
        handler.SecondSegument = ((UITextField)handler.PlatformView.Subviews[2]).Text = view.IPAddress.GetAddressBytes()[1].ToString();
        handler.ThirdSegument = ((UITextField)handler.PlatformView.Subviews[4]).Text = view.IPAddress.GetAddressBytes()[2].ToString();
        handler.FourthSegument = ((UITextField)handler.PlatformView.Subviews[6]).Text = view.IPAddress.GetAddressBytes()[3].ToString();

        handler.Input = false;
    }

    /// <summary>
    /// Maps the is read only.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="view">The view.</param>
    private static void MapIsReadOnly(IPAddressInputFormHandlerMaccatalyst handler, IIPAddressInputForm view)
    {
        // Only the text fields are toggled; the dot labels at odd indexes are never interactive.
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
        if (view is VisualElement visualElement)
        {
            // A hidden view gets a size request of 0 so it takes no space; when visible, it asks
            // for the native frame size, which is 290 by 50 with the default sizes.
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
        if (view.IsFocusedFirstSegment)
        {
            // Focus is only ever moved on, never taken away, so setting the property back to false
            // does nothing.
            handler.PlatformView.Subviews[0].Focus(new FocusRequest());
        }
    }

    /// <summary>
    /// Creates the platform view.
    /// </summary>
    /// <returns>The UIView</returns>
    protected override UIView CreatePlatformView()
    {
        var parent = new UIView();

        var firstSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var firstSpopt = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var secondSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var secondSpopt = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var thirdSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };
        var thirdSpopt = new UILabel() { Text = ".", TextAlignment = UITextAlignment.Center };

        var fourthSegment = new UITextField()
        {
            Text = "0",
            TextAlignment = UITextAlignment.Center,
            UserInteractionEnabled = true,
            BorderStyle = UITextBorderStyle.RoundedRect,
        };

        // The order in which subviews are added sets the indexes the mappers rely on: fields at 0,
        // 2, 4 and 6, dots at 1, 3 and 5.
        parent.AddSubview(firstSegment);
        parent.AddSubview(firstSpopt);
        parent.AddSubview(secondSegment);
        parent.AddSubview(secondSpopt);
        parent.AddSubview(thirdSegment);
        parent.AddSubview(thirdSpopt);
        parent.AddSubview(fourthSegment);

        // Set the frame
        firstSegment.Frame = new CoreGraphics.CGRect(0, 0, IPAddressInputForm.FormSizeProperty.DefaultValue is double d ? d : 50, IPAddressInputForm.FormSizeProperty.DefaultValue is double d2 ? d2 : 50);
        firstSpopt.Frame = new CoreGraphics.CGRect(IPAddressInputForm.FormSizeProperty.DefaultValue is double d3 ? d3 : 50, 0, IPAddressInputForm.DotSizeProperty.DefaultValue is double d4 ? d4 : 10, IPAddressInputForm.FormSizeProperty.DefaultValue is double d5 ? d5 : 50);
        secondSegment.Frame = new CoreGraphics.CGRect((IPAddressInputForm.FormSizeProperty.DefaultValue is double d6 ? d6 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d7 ? d7 : 10), 0, IPAddressInputForm.FormSizeProperty.DefaultValue is double d8 ? d8 : 50, IPAddressInputForm.FormSizeProperty.DefaultValue is double d9 ? d9 : 50);
        secondSpopt.Frame = new CoreGraphics.CGRect((IPAddressInputForm.FormSizeProperty.DefaultValue is double d10 ? d10 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d11 ? d11 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d12 ? d12 : 50), 0, IPAddressInputForm.DotSizeProperty.DefaultValue is double d13 ? d13 : 10, IPAddressInputForm.FormSizeProperty.DefaultValue is double d14 ? d14 : 50);
        thirdSegment.Frame = new CoreGraphics.CGRect((IPAddressInputForm.FormSizeProperty.DefaultValue is double d15 ? d15 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d16 ? d16 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d17 ? d17 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d18 ? d18 : 10), 0, IPAddressInputForm.FormSizeProperty.DefaultValue is double d19 ? d19 : 50, IPAddressInputForm.FormSizeProperty.DefaultValue is double d20 ? d20 : 50);
        thirdSpopt.Frame = new CoreGraphics.CGRect((IPAddressInputForm.FormSizeProperty.DefaultValue is double d21 ? d21 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d22 ? d22 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d23 ? d23 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d24 ? d24 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d25 ? d25 : 50), 0, IPAddressInputForm.DotSizeProperty.DefaultValue is double d26 ? d26 : 10, IPAddressInputForm.FormSizeProperty.DefaultValue is double d27 ? d27 : 50);
        fourthSegment.Frame = new CoreGraphics.CGRect((IPAddressInputForm.FormSizeProperty.DefaultValue is double d28 ? d28 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d29 ? d29 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d30 ? d30 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d31 ? d31 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d32 ? d32 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d33 ? d33 : 10), 0, IPAddressInputForm.FormSizeProperty.DefaultValue is double d34 ? d34 : 50, IPAddressInputForm.FormSizeProperty.DefaultValue is double d35 ? d35 : 50);
        // The total width is four fields plus three dots: 4 × 50 + 3 × 10 = 290.
        parent.Frame = new CoreGraphics.CGRect(0, 0, (IPAddressInputForm.FormSizeProperty.DefaultValue is double d36 ? d36 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d37 ? d37 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d38 ? d38 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d39 ? d39 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d40 ? d40 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d41 ? d41 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d42 ? d42 : 50), IPAddressInputForm.FormSizeProperty.DefaultValue is double d43 ? d43 : 50);
        VirtualView.Frame = new Rect(VirtualView.Frame.X, VirtualView.Frame.Y, (IPAddressInputForm.FormSizeProperty.DefaultValue is double d44 ? d44 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d45 ? d45 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d46 ? d46 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d47 ? d47 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d48 ? d48 : 50) + (IPAddressInputForm.DotSizeProperty.DefaultValue is double d49 ? d49 : 10) + (IPAddressInputForm.FormSizeProperty.DefaultValue is double d50 ? d50 : 50), IPAddressInputForm.FormSizeProperty.DefaultValue is double d51 ? d51 : 50);

        firstSegment.EditingChanged += (sender, e) =>
        {
            if ((sender is UITextField tmpSegment) && (tmpSegment.Text is not null))
            {
                var segment = tmpSegment.Text;

                // When Input is already set, the text change came from code, so it is recorded
                // without cleaning, without moving focus and without writing the address back.
                if (this.Input)
                {
                    this.FirstSegument = segment;
                }
                else
                {
                    this.Input = true;

                    // Everything but digits is removed and the text is cut to three characters, so
                    // the field holds at most "999"; the range check is left to
                    // IPAddress.TryParse.
                    segment = System.Text.RegularExpressions.Regex.Replace(segment, "[^0-9]", string.Empty);

                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    // Focus moves on after three digits, or after a value above 25, because any
                    // further digit would then go past 255. For example, "26" jumps to the next
                    // field, while "25" waits for a possible "255".
                    if ((segment.Length == 3) || (int.TryParse(segment.TrimStart('0'), out var intSegment) && (intSegment > 25)))
                    {
                        _ = secondSegment.BecomeFirstResponder();
                    }

                    tmpSegment.Text = segment;

                    this.FirstSegument = segment;

                    this.InsertIPAddressProperty();

                    this.Input = false;
                }
            }
        };

        // The whole text is selected when editing begins, so the next keystroke replaces the
        // segment instead of adding to it.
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

                    // When the field is emptied, for example by backspace, focus goes back to the
                    // previous field; the first field has no previous one, so it skips this step.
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
                        _ = thirdSegment.BecomeFirstResponder();
                    }

                    if (segment.Length > 3)
                    {
                        segment = segment.Substring(0, 3);
                    }

                    // The last field never moves focus forward; it only removes non-digits and
                    // cuts the text to three characters.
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
        // Leading zeros are removed before parsing, so "010" becomes "10". An empty or all-zero
        // segment becomes "0".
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

        var ipAddress = $"{firstSegument}{"."}{secondSegument}{"."}{thirdSegument}{"."}{fourthSegument}";

        // A segment above 255, such as "300", fails to parse, and then the bound address keeps its
        // last valid value even though the field shows the typed text.
        if (IPAddress.TryParse(ipAddress, out var tmpIPAddress))
        {
            this.VirtualView.IPAddress = tmpIPAddress;
        }
    }
}
