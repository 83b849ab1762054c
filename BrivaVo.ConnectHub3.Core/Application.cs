namespace BrivaVo.ConnectHub3.Core
{
    /// <summary>
    /// State of the running hub application that the core and the UI share.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Set by the app's start when its window closes; loops that show popups stop on it.
        /// </summary>
        public static bool IsAppClosing { get; set; } = false;
    }
}
