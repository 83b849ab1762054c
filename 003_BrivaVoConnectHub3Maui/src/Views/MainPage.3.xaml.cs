using BrivaVo.ConnectHub3.Core.Derivatives;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Model;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class MainPage : ContentPage
{
}
