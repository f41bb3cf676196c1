/*
 * Records for machine graphs, their labelled sample series and single facts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

public sealed record MachineLine(string Label, float[] Values)
{
    public double? Current
    {
        get
        {
            // Scans backward so the newest finite sample wins; e.g. [1, 2, NaN] gives 2, while
            // empty or all-NaN gives null.
            for (var i = Values.Length - 1; i >= 0; i--)
                if (float.IsFinite(Values[i])) return Values[i];
            return null;
        }
    }
}

public sealed record MachineGraph(string Title, MachineUnit Unit, double? Max, MachineLine[] Lines);

public sealed record MachineFact(string Label, MachineUnit Unit, double? Value, string Text = "", string Tip = "", double? Of = null);
