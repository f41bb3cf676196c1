/*
 * Describes a recipe as immutable records: the where, group, sort, top, compute and columns steps
 * derive from RecipeStep, while aggregates, shown columns and the view are parts of a recipe, not
 * steps.
 */
namespace BrariVo;

public abstract record RecipeStep;
/// <summary>
/// Record equality compares the Values array by reference, not by its contents.
/// </summary>
public sealed record RecipeWhere(string Column, string Operator, string[] Values, bool Not) : RecipeStep;
public sealed record RecipeAggregate(string Name, string Aggregate, string Column);
public sealed record RecipeGroup(string[] By, RecipeAggregate[] Add) : RecipeStep;
public sealed record RecipeSort(string By, bool Descending) : RecipeStep;
public sealed record RecipeTop(int Count) : RecipeStep;
public sealed record RecipeShown(string Column, string Label);
public sealed record RecipeCompute(string Name, string Formula, MachineUnit? Unit = null) : RecipeStep;
public sealed record RecipeColumns(RecipeShown[] Shown) : RecipeStep;
public sealed record RecipeView(string Kind, string? Value = null, string? Label = null, string? Lines = null,
    double? Max = null, double? WarnAt = null);
