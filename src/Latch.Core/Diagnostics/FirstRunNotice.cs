namespace Latch.Core.Diagnostics;

/// <summary>
/// The one balloon that explains where the tray icon went, shown once.
///
/// <para>The marker lives under <c>LocalApplicationData\Latch</c>, next to the state.</para>
/// </summary>
public static class FirstRunNotice
{
    public const string Title = "Latch is running";

    public const string Message =
        "Its icon may be hidden in the ▲ overflow area next to the clock. " +
        "Drag it onto the taskbar to see lock status and to sign in, pause or answer prompts.";

    public static string MarkerPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Latch", "first-run-notice");

    public static bool IsPending(string? markerPath = null)
    {
        try
        {
            // A null argument falls back to the default marker under LocalApplicationData.
            return !File.Exists(markerPath ?? MarkerPath);
        }
        catch (Exception)
        {
            // Cannot tell whether it has been shown: show it.
            return true;
        }
    }

    /// <summary>
    /// Writes the marker as UTF-8 without a BOM; its only content is a timestamp nobody reads.
    /// </summary>
    public static void MarkShown(string? markerPath = null)
    {
        var path = markerPath ?? MarkerPath;
        try
        {
            // GetDirectoryName of a bare file name is empty, and CreateDirectory throws on it; the
            // catch below absorbs that too.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Round-trip ("o") format; nothing reads the content, only whether the file exists.
            File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch (Exception)
        {
            // Best effort. Losing the marker shows the one-time explanation once more;
            // it must never take the process down at that point.
        }
    }
}
