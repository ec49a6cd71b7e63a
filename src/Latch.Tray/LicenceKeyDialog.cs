/*
 * Shows a modal, always-on-top prompt pre-filled with the current key and returns the trimmed
 * entry only when it is new and not blank.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Latch.Tray;

/// <summary>
/// Asks for a licence key.
/// </summary>
internal static class LicenceKeyDialog
{
    /// <summary>The text entered, or null if cancelled, empty or left unchanged.</summary>
    public static string Ask(string? current)
    {
        using var dialog = new Form
        {
            Text = "Latch licence",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(460, 150),
        };
        var label = new Label
        {
            Text = "Paste the licence key from your confirmation email.",
            AutoSize = true,
            Location = new Point(12, 15),
        };
        // Starts from the current key, so the user can edit it instead of retyping it.
        var box = new TextBox { Text = current ?? string.Empty, Location = new Point(12, 45), Width = 436 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(292, 95), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, 95), Width = 75 };
        dialog.Controls.AddRange(new Control[] { label, box, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.TopMost = true;

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return null;
        }
        var entered = box.Text.Trim();
        // Cancel, blank input and unchanged input all give null, so the caller cannot tell them
        // apart; with current "ABC " and typed " ABC", both trim to "ABC" and the result is null.
        return string.IsNullOrEmpty(entered) || entered == current?.Trim() ? null : entered;
    }
}
