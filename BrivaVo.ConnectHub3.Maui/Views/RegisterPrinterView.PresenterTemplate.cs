/*
 * Builds a control template that shows the templated control's content inside a transparent frame
 * with no padding or margin, placed in a grid.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrivaVo.ConnectHub3.Maui.Views;


public partial class RegisterPrinterView : ContentView
{
    internal static ControlTemplate CreatePresenterTemplate()
    {
        // The factory runs each time the template is applied, so every control gets its own
        // presenter, frame and grid.
        return new ControlTemplate(() =>
        {
            var presenter = new ContentPresenter();
            var frame = new Frame
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BackgroundColor = Colors.Transparent,
                Content = presenter
            };
            var grid = new Grid();
            grid.Children.Add(frame);
            return grid;
        });
    }
}
