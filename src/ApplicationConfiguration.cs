// Stands in for the ApplicationConfiguration class that newer .NET's Windows Forms generator
// writes; on net48 nothing writes it.
namespace PhototonWindows;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
