using System.Windows.Forms;
namespace BrariVo;
internal sealed partial class ApplicationHost : ApplicationContext
{
    // The Recycle Files exercise's shared state: the windows, panes and owned fixture files it
    // works on, the permanent-delete prompt it answers, and the trace of what it did.
    private sealed partial class RecycleFilesState
    {
        public RecycleFilesRun run;
        public CompactUi ui;
        public MainForm form;
        public WorkspaceTab tab;
        public PanelState panel;
        public PanelState otherPanel;
        public LayoutNode leaf;
        public System.Collections.Generic.HashSet<string> originalPanels;
        public string prefix;
        public string alpha;
        public string beta;
        public string gamma;
        public System.IntPtr permanentPrompt;
        public System.Collections.Generic.List<object> inputTrace;
        /// <summary>Records a step with the Bin pane's state, so a failure shows what led to it.</summary>
        internal void Trace(string step) { inputTrace.Add(new { Step = step, Now = System.DateTime.UtcNow, State = ui.RecycleStateForExercise(panel.Id) }); }
    }
    // The Recycle Files exercise's outer state: the host, the fixture folder and the checks.
    private sealed class RecycleFilesRun
    {
        public ApplicationHost host;
        public string fixture;
        public System.Collections.Generic.List<object> checks;
        /// <summary>Records the result under a "Recycle Files: " label and throws on failure.</summary>
        internal void Check(bool value, string text)
        {
            checks.Add(new { Name = "Recycle Files: " + text, Passed = value });
            if (!value) throw new System.InvalidOperationException(text);
        }
        /// <summary>The newest Bin entry recycled from this path, or null while there is none.</summary>
        internal RecycleEntry NewestRecycled(string path) { return host.Session.Recycling.Snapshot.Entries.Where(e => PathOrder.Equal(e.OriginalPath, path)).OrderByDescending(e => e.DeletedUtc).FirstOrDefault(); }
        /// <summary>Whether the window is still an open file-work dialog of this application.</summary>
        internal bool IsOwnedDialog(System.IntPtr window) { return window != System.IntPtr.Zero && host.IsOwnedFileWorkDialog(window); }
        /// <summary>
        /// Answers the owned confirmation with Yes (6) or No (7) by clicking that button; false when
        /// the window is no longer owned file work or has no such button.
        /// </summary>
        internal bool AnswerPrompt(System.IntPtr prompt, bool yes)
        {
            const uint BM_CLICK = 0x00F5;
            if (!IsOwnedDialog(prompt)) return false;
            var button = RecycleDialogButton(prompt, yes ? 6 : 7);
            if (button == System.IntPtr.Zero) return false;
            RecycleDialogMessage(button, BM_CLICK, System.IntPtr.Zero, System.IntPtr.Zero);
            return true;
        }
    }
    internal static System.Threading.Tasks.Task WaitForRecycle(System.Func<bool> ready, string label, int milliseconds) { return WaitForRecycleAsync(ready, label, milliseconds); }
    internal static System.Threading.Tasks.Task ClickControl(MainForm at, string control, MouseButtons button) { return ClickControlAsync(at, control, button); }
    internal static System.Threading.Tasks.Task WaitForSavedSearches(System.Func<bool> condition, string label, int milliseconds) { return WaitForSavedSearchesAsync(condition, label, milliseconds); }
    internal static System.Threading.Tasks.Task ClickSavedSearch(MainForm target, string control) { return ClickSavedSearchAsync(target, control); }
    internal static System.Threading.Tasks.Task RunSearchAction(MainForm target, string panelId, string action) { return RunSearchActionAsync(target, panelId, action); }
}
