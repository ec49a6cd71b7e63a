/*
 * Reads OneDrive account settings files and turns their library and added-shortcut lines into
 * bindings between local folders and remote SharePoint lists, asking an injected reader for the
 * remote identity stored on each folder placeholder. The first case writes a UTF-16 settings file
 * into a temporary folder tree and checks which lines become bindings. The second checks line
 * parsing and the hex conversion of placeholder bytes on their own.
 */
using System.Text;
using Latch.Core.Discovery;
using Latch.Platforms.Spo;

namespace Latch.Tests;

public class OneDriveSettingsTests
{
    /// <summary>
    /// Looks up a folder by its last path segment only, so a path ending in "Projects" gets the
    /// entry keyed "Projects"; folders missing from the map give null.
    /// </summary>
    private sealed class Placeholders(Dictionary<string, string> ids) : IPlaceholderIdentityReader
    {
        public string? ReadResourceId(string folderPath) => ids.GetValueOrDefault(Path.GetFileName(folderPath));
    }

    [Fact]
    public void Libraries_and_shortcuts_are_bound_and_the_personal_root_is_not()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var personal = Path.Combine(root, "OneDrive - Contoso");
        Directory.CreateDirectory(Path.Combine(personal, "Projects"));
        Directory.CreateDirectory(Path.Combine(personal, "Board"));
        var account = Directory.CreateDirectory(Path.Combine(root, "settings", "Business1")).FullName;
        // Written as UTF-16 (Encoding.Unicode). The garbled line must be skipped without losing
        // the lines after it, and the "Gone" shortcut names a folder that was never created.
        File.WriteAllLines(Path.Combine(account, Guid.NewGuid() + ".ini"),
        [
            $"libraryScope = 0 \"https://contoso-my.sharepoint.com/personal/ann\" \"OneDrive\" \"Documents\" 4 \"{Guid.NewGuid()}\" \"{personal}\"",
            "libraryScope = 1 \"https://contoso.sharepoint.com/sites/team\" \"Team\" \"Documents\" 8 "
                + "\"{11111111-1111-1111-1111-111111111111}\" \"{22222222-2222-2222-2222-222222222222}\" \"{33333333-3333-3333-3333-333333333333}\" \"C:\\Users\\ann\\Contoso\\Team - Documents\"",
            "libraryScope = garbled",
            "AddedScope = 1 \"https://contoso.sharepoint.com/sites/proj\" \"{44444444-4444-4444-4444-444444444444}\" 0A1B2C3D4E5F \"Projects\"",
            "AddedScope = 2 \"https://contoso.sharepoint.com/sites/board\" \"{55555555-5555-5555-5555-555555555555}\" \"Board\"",
            "AddedScope = 3 \"https://contoso.sharepoint.com/sites/gone\" \"{66666666-6666-6666-6666-666666666666}\" \"Gone\"",
        ], Encoding.Unicode);
        var settings = new OneDriveSettings(Path.Combine(root, "settings"),
            placeholders: new Placeholders(new() { ["Projects"] = "0a1b2c3d4e5f", ["Board"] = "ffff0000ffff" }));

        var bindings = settings.DiscoverLibraries();

        // The garbled line adds no scope, so only the two well-formed libraryScope lines count.
        Assert.Equal(2, settings.ReadScopes().Count);
        // The expected order follows the file. The team library keeps its site URL and three GUIDs
        // without braces and is shown as "Team / Documents". The personal root (scope 0) is
        // absent. Projects binds, and its line id 0A1B2C3D4E5F matches the placeholder's
        // 0a1b2c3d4e5f apart from case. Board binds even though its line carries no such id. Gone,
        // with no local folder, does not bind.
        Assert.Equal(
        [
            new LibraryBinding(@"C:\Users\ann\Contoso\Team - Documents", "33333333-3333-3333-3333-333333333333", "Team / Documents",
                "https://contoso.sharepoint.com/sites/team", "11111111-1111-1111-1111-111111111111",
                "22222222-2222-2222-2222-222222222222", "33333333-3333-3333-3333-333333333333"),
            new LibraryBinding(Path.Combine(personal, "Projects"), "44444444-4444-4444-4444-444444444444", "Projects",
                "https://contoso.sharepoint.com/sites/proj", ListId: "44444444-4444-4444-4444-444444444444"),
            new LibraryBinding(Path.Combine(personal, "Board"), "55555555-5555-5555-5555-555555555555", "Board",
                "https://contoso.sharepoint.com/sites/board", ListId: "55555555-5555-5555-5555-555555555555"),
        ], bindings);
    }

    [Fact]
    public void Lines_that_miss_a_field_are_not_understood()
    {
        // Each line lacks a field the parser needs (site URL, list GUID or local path), and the
        // last one uses the libraryScope key where AddedScope is expected.
        Assert.False(OneDriveLibraryScope.TryParse("libraryScope = \"Team\" \"C:\\Sync\"", out _));
        Assert.False(OneDriveLibraryScope.TryParse("libraryScope = \"https://x.sharepoint.com/sites/a\" \"{33333333-3333-3333-3333-333333333333}\"", out _));
        Assert.False(OneDriveAddedScope.TryParse("AddedScope = \"{33333333-3333-3333-3333-333333333333}\"", out _));
        Assert.False(OneDriveAddedScope.TryParse("libraryScope = \"https://x.sharepoint.com\" \"{33333333-3333-3333-3333-333333333333}\"", out _));
        // Each byte becomes two lowercase hex digits, so 00 FF 10 gives "00ff10"; an empty array
        // gives null rather than an empty string.
        Assert.Equal("00ff10", PlaceholderIdentity.ExtractResourceId(new byte[] { 0x00, 0xFF, 0x10 }));
        Assert.Null(PlaceholderIdentity.ExtractResourceId([]));
    }
}
