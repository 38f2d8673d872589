// Startup configuration: enable visual styles, set compatible text rendering and declare system DPI awareness.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created, since these settings apply to windows and text
    /// rendering created afterwards.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
