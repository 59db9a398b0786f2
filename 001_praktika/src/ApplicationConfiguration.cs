using System.Windows.Forms;

namespace praktika;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These must run before the first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
