using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Base of the app's view models: property change notification through the MVVM toolkit.
    /// </summary>
    public abstract partial class ViewModel : ObservableObject
    {
        /// <summary>
        /// The version of the running hub.
        /// </summary>
        protected static Version AppVersion { get; } = typeof(ViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0);
    }
}
