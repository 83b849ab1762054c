/*
 * Builds one item row for a candidate list, a checkbox beside a label: per-item values bind to the
 * row's own binding context, while sizing values bind to the enclosing VmRegisterPrinterView found
 * up the visual tree.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views {
	public partial class RegisterPrinterView : ContentView {
		private sealed class CandidateRowTemplate
		{
			internal object LoadDataTemplate()
			{
				CheckBox cboCheckbox = new CheckBox();
				Label lblPrinterId = new Label();
				HorizontalStackLayout panelRow = new HorizontalStackLayout();

				// Spacing, checkbox scale and font size come from the ancestor view model, so
				// every row shares the same layout values instead of reading them from item data.
				panelRow.SetBinding (StackBase.SpacingProperty, new Binding ("ControlSpacing", source: ViewModelSource ()));

				cboCheckbox.SetBinding (CheckBox.IsCheckedProperty, new Binding ("IsCheck"));
				cboCheckbox.SetAppThemeColor (CheckBox.ColorProperty, Colors.Black, Colors.White);
				cboCheckbox.SetBinding (VisualElement.ScaleProperty, new Binding ("CheckBoxScale", source: ViewModelSource ()));
				cboCheckbox.SetBinding (VisualElement.IsEnabledProperty, new Binding ("IsEnable"));
				cboCheckbox.SetValue (CursorBehavior.CursorProperty, CursorIcon.Hand);
				panelRow.Children.Add (cboCheckbox);

				// One-way, so the label only displays the item's Machineid and never writes back.
				lblPrinterId.SetBinding (Label.TextProperty, new Binding ("Machineid", BindingMode.OneWay));
				lblPrinterId.VerticalTextAlignment = TextAlignment.Center;
				// If Application.Current is null, both theme values are null.
				lblPrinterId.SetAppTheme<object> (Label.TextColorProperty, Application.Current?.Resources["Black"], Application.Current?.Resources["White"]);
				lblPrinterId.SetBinding (Label.FontSizeProperty, new Binding ("TextSizeS", source: ViewModelSource ()));
				panelRow.Children.Add (lblPrinterId);

				return panelRow;
			}

			private static RelativeBindingSource ViewModelSource()
			{
				return new RelativeBindingSource (RelativeBindingSourceMode.FindAncestorBindingContext, typeof (VmRegisterPrinterView));
			}
		}
	}
}
