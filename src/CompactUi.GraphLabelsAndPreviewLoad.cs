/*
 * Nested helpers for graph labels and file preview loading. MachineLabels and PointedLine format a
 * line's value, adding the line's label only when the graph has more than one line; PointedLine
 * shows the sample under the pointer instead of the current value. PreviewLoad builds a file
 * preview on a worker thread and publishes it only if the UI still wants that path.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    sealed class MachineLabels
    {
        public MachineGraph shown;
        public MachineResource r;

        internal string LineText(MachineLine l)
        {
            return (shown.Lines.Length > 1 ? l.Label + " " : "") + CompactUi.MachineText(shown.Unit, l.Current);
        }

        internal double? FactValue(string label)
        {
            // Returns null when no fact has this label; with duplicate labels the first one wins.
            var f = Enumerable.FirstOrDefault(r.Facts, f => f.Label == label);
            return f?.Value;
        }
    }

    sealed class PointedLine
    {
        public int? pointed;
        public MachineGraph main;

        internal double? ValueAt(MachineLine l)
        {
            // A pointed index inside the samples gives that sample, or null if it is NaN or
            // infinite, without falling back to Current; no pointer or an index past the end gives
            // Current.
            if (pointed is int i && i < l.Values.Length) return float.IsFinite(l.Values[i]) ? l.Values[i] : null;
            return l.Current;
        }

        internal string LineText(MachineLine l)
        {
            return (main.Lines.Length > 1 ? l.Label + " " : "") + CompactUi.MachineText(main.Unit, ValueAt(l));
        }
    }

    sealed class PreviewLoad
    {
        public string path;
        public CancellationToken token;
        public CompactUi ui;
        public Func<FilePreview> load;

        internal async Task LoadAsync()
        {
            FilePreview done;
            // The load delegate is built once and cached in the field. Images that cannot be read
            // locally get a Problem preview instead of being read; other files are previewed with
            // a limit of 640.
            try { done = await Task.Run(load ??= () => FileContents.IsImage(path) && !FileVisuals.CanReadLocalImage(path)
                ? new(path, PreviewKind.Problem, "", 0, 0, [], "This image is unavailable locally.")
                : FileContents.Preview(path, token, 640), token); }
            catch (OperationCanceledException) { return; }
            // The result is dropped if the UI was disposed, the load was cancelled, or the user
            // moved to another path, so a slow older load cannot overwrite a newer preview.
            if (ui.disposed || token.IsCancellationRequested || path != ui.previewPath) return;
            ui.preview = done; ui.previewLoading = false;
        }
    }
}
