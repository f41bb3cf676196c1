/*
 * Builds rename options from the batch view's fields, clamping digits to 1 through 9 and turning a
 * zero step into 1.
 */
using System.Numerics;

namespace BrariVo;

public sealed unsafe partial class CompactUi
{
    private BatchRename.Options BatchOptions(BatchView b) => new(b.Find, b.Replace, b.Regex, b.MatchCase,
        b.Extension, (BatchRename.Letters)b.Case, b.Before, b.After,
        (BatchRename.Numbering)b.Number, b.Start, Math.Clamp(b.Digits, 1, 9), b.Step == 0 ? 1 : b.Step);
}
