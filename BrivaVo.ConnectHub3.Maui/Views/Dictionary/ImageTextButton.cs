/*
 * Extends the standard Button with two bindable image sources, one for the normal state and one
 * for the disabled state, held in the bindable property system so XAML bindings and styles can set
 * them.
 */
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
    /// <summary>
    ///  ImageButton に text を持たせられるよういするためのクラス
    /// </summary>
    public class ImageTextButton : Button
    {
        // ImageSource
        public ImageSource DisableImageSource
        {
            // Reads and writes go through GetValue/SetValue instead of a field, so bindings, style
            // setters and code all share one stored value.
            get => (ImageSource)GetValue(DisableImageSourceProperty);
            set => SetValue(DisableImageSourceProperty, value);
        }

        public ImageSource NormalImageSource
        {
            get => (ImageSource)GetValue(NormalImageSourceProperty);
            set => SetValue(NormalImageSourceProperty, value);
        }

        /// <summary>
        /// The name string must match the CLR property name for XAML to resolve it; the default is
        /// null, so no image is set until one is assigned.
        /// </summary>
        public static readonly BindableProperty DisableImageSourceProperty =
            BindableProperty.Create(
                "DisableImageSource",           // プロパティの名前
                typeof(ImageSource),            // 型は ImageSource
                typeof(ImageTextButton),        // このプロパティを定義する側の型
                null);

        public static readonly BindableProperty NormalImageSourceProperty =
            BindableProperty.Create(
                "NormalImageSource",            // プロパティの名前
                typeof(ImageSource),            // 型は ImageSource
                typeof(ImageTextButton),        // このプロパティを定義する側の型
                null);



    }
}
