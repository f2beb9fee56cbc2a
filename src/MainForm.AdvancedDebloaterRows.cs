/*
 * Builds and runs a searchable list of preference rows on the main form. RenderAdvancedDebloater
 * filters advancedDebloaterChoices by the selected category and the search text, then rebuilds one
 * panel per match and wires its buttons to RunAdvancedDebloaterChoice. For items with a Uri, that
 * method opens the Uri through the shell. For other items it asks for confirmation, applies or
 * restores through AdvancedDebloatStore, and renders the list again so each row's status and
 * buttons match the store. Access failures go to HandleAdvancedAccessDenied, which also renders
 * the list again before it explains what happened.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorlaVo
{
public partial class MainForm : Form
{
// The rows share these fonts, so rebuilding the list makes no new ones.
static readonly Font AdvancedDebloaterTitleFont = new Font("Segoe UI Semibold", 10F), AdvancedDebloaterButtonFont = new Font("Segoe UI Semibold", 8F);
void RenderAdvancedDebloater()
{
    // Returns early while the row container is null, so nothing below touches a missing control.
    if (advancedDebloaterRows == null) return;
    string category = Convert.ToString(advancedDebloaterCategory.SelectedItem);
    string query = advancedDebloaterSearch.Text.Trim();
    // "All categories" matches every category, and an empty trimmed query matches every item. Any
    // other query is a case-insensitive substring test on title, description and category joined
    // together, so "edge" matches an item whose Category is "Edge".
    var items = advancedDebloaterChoices.Where(delegate(AdvancedDebloatChoice x) { return (category == "All categories" || category == x.Category) && (query.Length == 0 || (x.Title + " " + x.Description + " " + x.Category).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0); }).ToArray();
    // Items without a Uri count as automatic and items with one count as guided, so the two counts
    // always add up to the first number.
    advancedDebloaterCount.Text = items.Length + " options · " + items.Count(delegate(AdvancedDebloatChoice x) { return x.Uri == null; }) + " automatic preferences · " + items.Count(delegate(AdvancedDebloatChoice x) { return x.Uri != null; }) + " guided controls";
    // Scrolls back to the top so the rebuilt list does not keep the old list's offset.
    advancedDebloaterRows.AutoScrollPosition = Point.Empty;
    // Layout stays suspended while the controls are replaced, and the finally block always resumes
    // it, even if building a row throws.
    advancedDebloaterRows.SuspendLayout();
    try
    {
        // Removing a control from the collection does not dispose it, so each old row is disposed
        // explicitly to release its handles before the list is rebuilt.
        foreach (Control old in advancedDebloaterRows.Controls.Cast<Control>().ToArray()) { advancedDebloaterRows.Controls.Remove(old); old.Dispose(); }
        foreach (AdvancedDebloatChoice item in items)
        {
            // The width fills the client area less the scrollbar and 8 pixels, but is never below
            // 200. For example, a 600-pixel client area with a 17-pixel scrollbar gives 575. The
            // Tag holds the item's Id.
            Panel row = new Panel { Width = Math.Max(200, advancedDebloaterRows.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8), Height = 160, Margin = new Padding(0, 0, 0, 8), BackColor = Color.FromArgb(20, 44, 67), Tag = item.Id };
            Label title = LabelAt(row, item.Title, 12, 8, row.Width - 24, 32, 10, Color.White); title.Font = AdvancedDebloaterTitleFont; title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label description = LabelAt(row, item.Description, 12, 43, row.Width - 24, 56, 8, Color.FromArgb(190, 216, 239)); description.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            string status; bool customised;
            // If the store throws, the row shows a fallback status, and customised is forced to
            // true so both buttons are disabled. Items with a Uri are never marked customised by
            // Managed.
            try { status = AdvancedDebloatStore.Status(item); customised = item.Uri == null && AdvancedDebloatStore.Managed(item); }
            catch { status = "Status unavailable · review before applying"; customised = true; }
            // The width stops 245 pixels short of the right edge, so the text ends before the two
            // buttons, which start 222 and 112 pixels from the edge.
            Label state = LabelAt(row, status, 12, 106, row.Width - 245, 42, 8, Color.FromArgb(167, 210, 246));
            state.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // A Uri with the ms-settings: scheme gets "Open settings", any other Uri gets "View
            // guidance", and an item with no Uri gets "Apply".
            Button open = ButtonAt(row, item.Uri != null ? (item.Uri.StartsWith("ms-settings:") ? "Open settings" : "View guidance") : "Apply", row.Width - 222, 114, 100, 28, true); open.Anchor = AnchorStyles.Top | AnchorStyles.Right; open.Font = AdvancedDebloaterButtonFont;
            Button restore = ButtonAt(row, "Restore", row.Width - 112, 114, 100, 28, false); restore.Anchor = AnchorStyles.Top | AnchorStyles.Right; restore.Font = AdvancedDebloaterButtonFont;
            // Restore is enabled only for automatic, non-customised items that already have a
            // backup stored under BackupName.
            open.Enabled = !customised; restore.Enabled = item.Uri == null && !customised && BoostBackupStore.Exists(AdvancedDebloatStore.BackupName(item));
            if (item.Uri != null) { restore.Visible = false; SetHelp(open, "Opens the related settings or documentation. No change is applied automatically; undo manually in the same settings page."); }
            else { SetHelp(open, "Saves only this Windows account's preference after confirmation. The original value is backed up before a change."); SetHelp(restore, "Restores the exact original value saved before this preference was changed, including an originally absent value."); }
            // Each foreach iteration has its own item variable, so each row's handlers act on that
            // row's choice.
            open.Click += delegate { RunAdvancedDebloaterChoice(item, false); }; restore.Click += delegate { RunAdvancedDebloaterChoice(item, true); };
            advancedDebloaterRows.Controls.Add(row);
        }
        if (items.Length == 0) advancedDebloaterRows.Controls.Add(new Label { Text = "No matching options. Try a different search or category.", ForeColor = Color.White, AutoSize = true, Padding = new Padding(12) });
    }
    finally { advancedDebloaterRows.ResumeLayout(); }
}
void HandleAdvancedAccessDenied(AdvancedDebloatChoice item)
{
    // The list is rendered first so the rows show the real state before the message appears.
    RenderAdvancedDebloater(); string message = "Windows blocked access to this preference. The action was not verified and any saved Restore backup has been kept.";
    // For Edge items, the user can open Edge's settings page through the shell. If that launch
    // throws, manual directions are shown instead.
    if (item.Edge) { message += "\n\nYou can change this preference in Edge's System and performance settings. Open that page now?"; if (MessageBox.Show(this, message, item.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) try { Process.Start(new ProcessStartInfo("microsoft-edge:edge://settings/system") { UseShellExecute = true }); } catch { MessageBox.Show(this, "Open Microsoft Edge, then Settings > System and performance to change this preference.", item.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    else MessageBox.Show(this, message + "\n\nTry running GarteMex as administrator using the same Windows account. If this PC is managed, ask its administrator to review the setting.", item.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
void RunAdvancedDebloaterChoice(AdvancedDebloatChoice item, bool restore)
{
    // Refuses any action while DebloaterBusy is set, so two Windows operations never overlap.
    if (DebloaterBusy) { MessageBox.Show(this, "Wait for the current Windows operation to finish.", "Operation in progress"); return; }
    try
    {
        // Items with a Uri only launch that Uri, with no confirmation, no recent-activity entry
        // and no re-render.
        if (item.Uri != null) { Process.Start(new ProcessStartInfo(item.Uri) { UseShellExecute = true }); return; }
        string message = restore ? "Restore the exact original preference saved for this item?" : "Apply this preference for the current Windows account?\n\n" + item.Description + "\n\nThe original registry value will be saved for Restore."; if (item.Edge) message += "\n\nEdge recommended preferences can be overridden in the browser. Restart Edge to activate the preference and check its settings for the effective state.";
        // Any answer other than Yes leaves everything unchanged.
        if (MessageBox.Show(this, item.Title + "\n\n" + message, restore ? "Restore this preference" : "Apply this preference", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The recent-activity entry and the success message follow only if Apply or Restore
        // returns without throwing.
        if (restore) AdvancedDebloatStore.Restore(item); else AdvancedDebloatStore.Apply(item);
        RecordRecent("Advanced Debloater · " + item.Title + " · " + (restore ? "original preference restored" : "preference saved"));
        RenderAdvancedDebloater(); MessageBox.Show(this, item.Edge ? "The saved preference was verified. Restart Edge and check its settings; recommended preferences can be overridden." : "The saved preference was verified. Reopen File Explorer or sign out and back in if Windows has not refreshed it yet.", "Preference saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    catch (UnauthorizedAccessException) { HandleAdvancedAccessDenied(item); }
    catch (System.Security.SecurityException) { HandleAdvancedAccessDenied(item); }
    catch (Exception ex) { RenderAdvancedDebloater(); MessageBox.Show(this, "The action could not be completed. A saved backup, if present, is retained.\n\n" + ex.Message, "Advanced Debloater", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
}
/// <summary>
/// Adds the extended style named below to the form's window. The style is ORed in, so the base
/// class's styles are kept.
/// </summary>
protected override CreateParams CreateParams
{
    get
    {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
        return cp;
    }
}
public TabControl Pages { get; private set; }
/// <summary>
/// Both shorter constructors chain to the three-argument constructor, passing false and, when no
/// settings are given, null.
/// </summary>
public MainForm(Controller c) : this(c, null, false) { }
public MainForm(Controller c, CustomerSettings saved) : this(c, saved, false) { }
}
}
