namespace ClimateSyncTool;

/// <summary>
/// What the .NET 6+ SDK generates for a Windows Forms project; net48 has no generator for it.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
