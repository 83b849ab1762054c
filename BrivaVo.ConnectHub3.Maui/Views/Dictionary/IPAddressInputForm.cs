namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;


using System.Net;

/// <summary>
/// It defines the ip address input form.
/// </summary>
public class IPAddressInputForm : View, IIPAddressInputForm
{
    /// <summary>
    /// Gets or sets the IP address.
    /// </summary>
    public IPAddress IPAddress
    {
        get
        {
            return (IPAddress)GetValue(IPAddressProperty);
        }
        // The Mac Catalyst handler writes this setter itself after every accepted keystroke, even
        // though the binding mode is OneWay.
        set
        {
            SetValue(IPAddressProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether it is read only.
    /// </summary>
    public bool IsReadOnly
    {
        get
        {
            return (bool)GetValue(IsReadOnlyProperty);
        }
        // When true, the handler disables user interaction on the four segment fields, not on the
        // dot labels.
        set
        {
            SetValue(IsReadOnlyProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the size of the form.
    /// </summary>
    public double FormSize
    {
        get
        {
            return (double)GetValue(FormSizeProperty);
        }
        // The Mac Catalyst handler sizes its fields from this property's default of 50, so a value
        // set here does not change the layout there.
        set
        {
            SetValue(FormSizeProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the size of the dot.
    /// </summary>
    public double DotSize
    {
        get
        {
            return (double)GetValue(DotSizeProperty);
        }
        // As with FormSize, the Mac Catalyst handler lays out from the default of 10 and ignores
        // the value set here.
        set
        {
            SetValue(DotSizeProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the segment font size.
    /// </summary>
    public double SegmentFontSize
    {
        get
        {
            return (double)GetValue(SegmentFontSizeProperty);
        }
        // The Mac Catalyst handler maps this property to an empty method, so setting it has no
        // visible effect there.
        set
        {
            SetValue(SegmentFontSizeProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the height of the segment.
    /// </summary>
    public double SegmentHeight
    {
        get
        {
            return (double)GetValue(SegmentHeightProperty);
        }
        set
        {
            SetValue(SegmentHeightProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the width of the segment.
    /// </summary>
    public double SegmentWidth
    {
        get
        {
            return (double)GetValue(SegmentWidthProperty);
        }
        set
        {
            SetValue(SegmentWidthProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets the size of the segment padding.
    /// </summary>
    public double SegmentPadding
    {
        get
        {
            return (double)GetValue(SegmentPaddingProperty);
        }
        set
        {
            SetValue(SegmentPaddingProperty, value);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether it is focused first segment.
    /// </summary>
    public bool IsFocusedFirstSegment
    {
        get
        {
            return (bool)GetValue(IsFocusedFirstSegmentProperty);
        }
        // Only a change to true moves focus to the first segment; setting it to false leaves focus
        // where it is.
        set
        {
            SetValue(IsFocusedFirstSegmentProperty, value);
        }
    }

    /// <summary>
    /// Identifies the <see cref="IPAddressProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty IPAddressProperty = BindableProperty.Create(nameof(IPAddress), typeof(IPAddress), typeof(IPAddressInputForm), new IPAddress(new byte[] { 0, 0, 0, 0 }), BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="IsReadOnlyProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(IPAddressInputForm), default(bool), BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="FormSizeProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty FormSizeProperty = BindableProperty.Create(nameof(FormSize), typeof(double), typeof(IPAddressInputForm), 50.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="DotSizeProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty DotSizeProperty = BindableProperty.Create(nameof(DotSize), typeof(double), typeof(IPAddressInputForm), 10.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="SegmentFontSizeProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty SegmentFontSizeProperty = BindableProperty.Create(nameof(SegmentFontSize), typeof(double), typeof(IPAddressInputForm), 15.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="SegmentHeightProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty SegmentHeightProperty = BindableProperty.Create(nameof(SegmentHeight), typeof(double), typeof(IPAddressInputForm), 10.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="SegmentWidthProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty SegmentWidthProperty = BindableProperty.Create(nameof(SegmentWidth), typeof(double), typeof(IPAddressInputForm), 10.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="SegmentPaddingProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty SegmentPaddingProperty = BindableProperty.Create(nameof(SegmentPadding), typeof(double), typeof(IPAddressInputForm), 0.0, BindingMode.OneWay);

    /// <summary>
    /// Identifies the <see cref="IsFocusedFirstSegmentProperty"></see> bindable property.
    /// </summary>
    public static readonly BindableProperty IsFocusedFirstSegmentProperty = BindableProperty.Create(nameof(IsFocusedFirstSegment), typeof(bool), typeof(IPAddressInputForm), default(bool), BindingMode.OneWay);
}
