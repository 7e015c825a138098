/*
 * Holds the results of grouping stacked columns: a stack of column geometries under one axis
 * label, single issues marked as errors or warnings, and a report that ties a stack to its issues
 * and its worst bar offset.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelteLor;

public sealed class StackIssue
{
    public StackIssue(StackIssueSeverity severity, string message)
    {
        Severity = severity; Message = message;
    }
    public StackIssueSeverity Severity { get; }
    public string Message { get; }
    public bool IsError => Severity == StackIssueSeverity.Error;
}

public sealed class ColumnStack
{
    public ColumnStack(string axisLabel, IReadOnlyList<ColumnGeometry> columns)
    {
        AxisLabel = axisLabel; Columns = columns;
    }
    public string AxisLabel { get; }
    public IReadOnlyList<ColumnGeometry> Columns { get; }
    /// <summary>
    /// Columns must be non-empty and ordered bottom to top, because the first column gives the base
    /// elevation and the last gives the top.
    /// </summary>
    public double BottomElevation => Columns[0].BaseElevation;
    public double TopElevation => Columns[^1].TopElevation;
    public double TotalHeight => TopElevation - BottomElevation;
    public bool IsStack => Columns.Count > 1;
}

public sealed class StackContinuityReport
{
    public required ColumnStack Stack { get; init; }
    public required IReadOnlyList<StackIssue> Issues { get; init; }
    public double WorstBarOffset { get; init; }
    public bool HasErrors => Issues.Any(issue => issue.IsError);
    /// <summary>
    /// Any issue that is not an error counts as a warning.
    /// </summary>
    public bool HasWarnings => Issues.Any(issue => !issue.IsError);
}
