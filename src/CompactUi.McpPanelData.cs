using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// <summary>The single-page PerfMon from Docs/designs/perfmon-redesign.md — one scrollable page
/// that collapses the five-page Pages ladder and carries its own live strip charts. ImGui draws
/// the geometry because every ask here is geometry: coloured strip fills against the bell
/// gradient, a three-track lane diagram, a temperature gegenschein. D2D over HWND would repaint
/// the title chrome, whose TOPMOST media stack is exactly the crashing hazard Docs/designs/d2d.md
/// records. The legacy pages stay built and reachable, as the design's migration keeps them.</summary>
public sealed unsafe partial class CompactUi : IDisposable
{
    /// <summary>A prepared panel held across the interactive table's frames, together with the
    /// stamp of the query that produced it, so a click can still open it after repaints.</summary>
    private sealed record McpHeldPanel(McpPanelStamp Stamp, DateTime Prepared, ExportTable Table,
        string? Note, RecipeResult Recipe, GraphData? Graph, MachineSnapshot Machine);

    /// <summary>Everything a panel renders from, captured once a frame so the columns, the rows,
    /// the count, the state and the notes are mutually consistent. SourceIndices maps each table
    /// row back to the source value that yielded it; Groups holds the recipe grouping key per
    /// row, null for tables without a recipe; IsPage and PageOffset carry the query's own page
    /// flag and offset.</summary>
    private sealed record McpPanelData(string[] Columns, object?[][] Rows, long? Total,
        string State = "ready", string[]? Notes = null)
    {
        /// <summary>
        /// Init-only members sit outside the positional parameters, so a capture that omits them in
        /// its initializer gets false, null or zero rather than a value carried over from an
        /// earlier frame.
        /// </summary>
        public bool Partial { get; init; }
        /// <summary>
        /// Null means no sample time was recorded for this capture, as distinct from any real time.
        /// </summary>
        public DateTime? Sampled { get; init; }
        public object? Coverage { get; init; }
        public string[]? Identities { get; init; }
        public RecipeGroupKey[]? Groups { get; init; }
        public bool IsPage { get; init; }
        /// <summary>
        /// PageOffset is only meaningful alongside IsPage; with the default zero and false, the
        /// rows read as starting at the first source value.
        /// </summary>
        public int PageOffset { get; init; }
        /// <summary>
        /// Record equality compares these arrays by reference, so two captures holding equal
        /// indices still compare unequal unless they share the same array instance.
        /// </summary>
        public int[]? SourceIndices { get; init; }
    }

    /// <summary>The identity of a panel's defining query — the presenter derivation inputs and,
    /// for the search and recipes queries, the list amount.</summary>
    private sealed partial record McpPanelStamp
    {
    }

    /// <summary>One PerfMon tile's reading: its label, value and unit, a sub line, the accent and
    /// spark history, the help text, and optionally a value colour and a link to the busiest
    /// item with the action that opens it.</summary>
    private readonly partial record struct Readout(string Label, string Value, string Unit, string Sub,
        Vector4 Accent, double[] Spark, string Help, Vector4? ValueColor = null,
        LinkRef? Busiest = null, Action? Open = null);
}
