using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BrariVo;

///<summary>A resolution problem the extractor reports.</summary>
public sealed record RecipeProblem(string Where, string Message);

///<summary>One column of the table: its name, type and display unit.</summary>
public sealed record RecipeColumn(string Name, RecipeType Type, MachineUnit Unit = MachineUnit.Count, bool Varies = false, string Label = "", bool Identifier = false)
{
    ///<summary>Whether the column holds text rather than a number.</summary>
    public bool Textual => Type is RecipeType.Text;
}

///<summary>One row. Cells agree with the columns by index.</summary>
public sealed record RecipeRow(
    object[] Cells,
    object Item = null,
    bool Grouped = false,
    MachineUnit? Unit = null,
    float[] Recent = null,
    RecipeGroupKey GroupKey = null);

///<summary>The whole table: its columns, the rows and the notes beneath.</summary>
public sealed record RecipeTable(RecipeColumn[] Columns, RecipeRow[] Rows, string[] Notes)
{
    ///<summary>The column's index by name, negative when the table has none.</summary>
    public int Index(string name) => Array.FindIndex(Columns, c => c.Name == name);
}

///<summary>A table and what could not be resolved from it.</summary>
public sealed record RecipeResult(
    RecipeTable Table,
    long? Total,
    RecipeProblem[] Problems,
    RecipeCoverage Coverage = null);
