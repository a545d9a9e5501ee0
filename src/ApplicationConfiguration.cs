/*
 * Turns on visual styles, GDI+ text rendering for controls and system-aware DPI scaling.
 */
using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
