namespace Latch.Tray;

/// <summary>
/// The application-wide WinForms settings. .NET 6 and later generate this class from the project;
/// on .NET Framework it is written out here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
