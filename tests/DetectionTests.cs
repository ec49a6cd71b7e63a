/*
 * Tests DetectionRules.Classify, which sorts one FileEvent into a document save, a sidecar opening
 * or closing, or an ignore with a reason. Rules builds rules over a single fixed root, with
 * notepad on the editor allowlist and one process always excluded. Its owner lookup returns the
 * given owner for any root, so passing another SID makes the root foreign to the event's user.
 * Write builds an event whose path already came from the payload; by default it is a Write in
 * session 1.
 */
using Latch.Core.Capture;
using Latch.Core.Configuration;
using Latch.Core.Detection;

namespace Latch.Tests;

public class DetectionTests
{
    private const string Root = @"C:\Users\ann\Contoso\Shared Documents";
    private const string Ann = "S-1-5-21-1-1001";

    private static DetectionRules Rules(LatchOptions? options = null, string? owner = Ann)
    {
        // The options object passed in is changed by the lines below, so each call needs its own
        // instance.
        options ??= new LatchOptions();
        options.EditorAllowlist.Add("notepad");
        options.AlwaysExcludedProcesses.Add("OneDrive");
        return new DetectionRules(options, new SidecarRegistry(options.SidecarConventions),
            () => [Root], _ => owner);
    }

    private static FileEvent Write(string path, string process = "notepad.exe", int session = 1,
        FileEventKind kind = FileEventKind.Write) =>
        new(kind, DateTimeOffset.UtcNow, path, ProcessName: process, SessionId: session, UserSid: Ann,
            PathSource: PathSource.Payload);

    [Fact]
    public void An_editor_writing_inside_a_root_is_a_save_by_a_known_editor()
    {
        var outcome = Rules().Classify(Write(Root + @"\plan.txt"));

        Assert.Equal(DetectionOutcomeKind.DocumentSave, outcome.Kind);
        Assert.Equal(TriggerSource.Write, outcome.Source);
        Assert.True(outcome.IsKnownEditor);
        Assert.Equal(Root + @"\plan.txt", outcome.DocumentPath);
    }

    [Fact]
    public void A_path_written_with_forward_slashes_is_still_inside_its_root()
    {
        // Only the separators change. A save here shows that membership in a root does not depend
        // on the slash style.
        var outcome = Rules().Classify(Write(Root.Replace('\\', '/') + "/plan.txt"));

        Assert.Equal(DetectionOutcomeKind.DocumentSave, outcome.Kind);
    }

    [Fact]
    public void Ignored_events_name_the_first_rule_that_failed()
    {
        // Each call breaks one condition of an otherwise accepted event. With default options, a
        // .tmp file counts as derivative and a .docx as a co-authored format.
        var rules = Rules();
        Assert.Equal(IgnoreReason.NotInSyncRoot, rules.Classify(Write(@"C:\Temp\plan.txt")).Reason);
        Assert.Equal(IgnoreReason.ExcludedProcess, rules.Classify(Write(Root + @"\plan.txt", "OneDrive.exe")).Reason);
        Assert.Equal(IgnoreReason.NonInteractiveSession, rules.Classify(Write(Root + @"\plan.txt", session: 0)).Reason);
        Assert.Equal(IgnoreReason.DerivativeFile, rules.Classify(Write(Root + @"\plan.tmp")).Reason);
        Assert.Equal(IgnoreReason.CoAuthoringFormat, rules.Classify(Write(Root + @"\plan.docx")).Reason);
        Assert.Equal(IgnoreReason.NotATriggerEvent, rules.Classify(Write(Root + @"\plan.txt", kind: FileEventKind.Close)).Reason);
        // Only the root's owner differs here. It is given a second SID that is not the event's
        // user.
        Assert.Equal(IgnoreReason.ForeignUserRoot, Rules(owner: "S-1-5-21-1-1002").Classify(Write(Root + @"\plan.txt")).Reason);
        Assert.Equal(DetectionOutcomeKind.Ignore, rules.Classify(Write(@"C:\Temp\plan.txt")).Kind);
    }

    [Fact]
    public void Office_formats_are_eligible_only_where_the_estate_does_not_co_author()
    {
        // Under this policy, the same .docx that was ignored above as co-authored is accepted as a
        // save.
        var options = new LatchOptions { OfficeFormatPolicy = OfficeFormatPolicy.LockNoCoAuthoringEstate };

        Assert.Equal(DetectionOutcomeKind.DocumentSave, Rules(options).Classify(Write(Root + @"\plan.docx")).Kind);
    }

    [Fact]
    public void A_sidecar_opening_and_closing_names_its_document()
    {
        var rules = Rules();

        // acad.exe is not on the allowlist. Creating the ~$ file is still expected to name the
        // document without its prefix, and deleting it to report a close.
        var opened = rules.Classify(Write(Root + @"\~$site.dwg", "acad.exe", kind: FileEventKind.CreateNewFile));
        var closed = rules.Classify(Write(Root + @"\~$site.dwg", "acad.exe", kind: FileEventKind.DeletePath));

        Assert.Equal(DetectionOutcomeKind.SidecarOpened, opened.Kind);
        Assert.Equal(Root + @"\site.dwg", opened.DocumentPath);
        Assert.Equal(DetectionOutcomeKind.SidecarClosed, closed.Kind);
    }
}
