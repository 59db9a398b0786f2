using System.Windows.Forms;

namespace praktika;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These must run before the first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The Windows Forms of net48 and of Mono have no high-DPI mode to set.
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
