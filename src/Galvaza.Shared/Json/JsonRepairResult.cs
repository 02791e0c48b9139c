using System;
using System.Collections.Generic;
using System.Text;

namespace Galvaza.Shared.Json;

/// <summary>
/// Represents the result of attempting to parse and repair a JSON string into an instance of <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">The C# object type target.</typeparam>
public sealed record JsonRepairResult<T>
{
    /// <summary>
    /// Gets a value indicating whether the JSON was successfully parsed and validated into an instance of <typeparamref name="T"/>.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the repaired JSON string, which follows the schema defined by <typeparamref name="T"/>.
    /// </summary>
    public string RepairedJson { get; init; } = string.Empty;

    /// <summary>
    /// Gets the successfully parsed C# object of type <typeparamref name="T"/> on success; otherwise <see langword="default"/>.
    /// </summary>
    public T? RepairedObject { get; init; }

    /// <summary>
    /// Gets a value indicating whether structural alterations were performed during the repair.
    /// Returns <see langword="false"/> if the original JSON was already fully valid and correct.
    /// </summary>
    public bool WasRepaired { get; init; }

    /// <summary>
    /// Gets the list of issues that were corrected during repair.
    /// </summary>
    public IReadOnlyList<string> IssuesFixed { get; init; } = [];

    /// <summary>
    /// Gets the list of human-readable reasons why the JSON could not be repaired if <see cref="Success"/> is <see langword="false"/>.
    /// </summary>
    public IReadOnlyList<string> RemainingErrors { get; init; } = [];

    /// <summary>
    /// Gets the detailed structural analysis of the JSON (before and after repair).
    /// </summary>
    public JsonAnalysisResult? Analysis { get; init; }

    /// <summary>
    /// Returns a human-readable summary of the repair process and outcome.
    /// </summary>
    public string Summary()
    {
        // The outcome line is always present. typeof(T).Name is the bare name, so List<int> shows
        // as "List`1".
        var sb = new StringBuilder();
        sb.AppendLine($"Repair Outcome for {typeof(T).Name}: {(Success ? "SUCCESS" : "FAILED")}");
        sb.AppendLine($"  Was Repaired: {WasRepaired}");

        // Each non-empty list gets a counted header, then one indented line per entry; an empty
        // list prints nothing.
        if (IssuesFixed.Count > 0)
        {
            sb.AppendLine($"  Issues Fixed ({IssuesFixed.Count}):");
            foreach (var fix in IssuesFixed)
            {
                sb.AppendLine($"    - {fix}");
            }
        }

        if (RemainingErrors.Count > 0)
        {
            sb.AppendLine($"  Remaining Errors ({RemainingErrors.Count}):");
            foreach (var err in RemainingErrors)
            {
                sb.AppendLine($"    - {err}");
            }
        }

        // Trimming removes the newline added by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
