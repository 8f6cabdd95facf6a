#nullable enable
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before creating any form; the text rendering default is fixed once a window exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
