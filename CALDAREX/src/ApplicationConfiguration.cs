namespace CALDAREX;

/// <summary>
/// Current .NET generates this class for Windows Forms projects; .NET Framework does not, so it
/// is written here with the same settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
