using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.Json;

/// <summary>
/// Represents the result of a JSON schema validation and analysis.
/// </summary>
public sealed record JsonAnalysisResult
{
    /// <summary>
    /// Gets a value indicating whether the JSON syntax is structurally valid.
    /// </summary>
    public bool IsValidSyntax { get; init; }

    /// <summary>
    /// Gets a value indicating whether the JSON matches the provided schema completely.
    /// </summary>
    public bool MatchesSchema { get; init; }

    /// <summary>
    /// Gets the JSON syntax error message if the JSON is malformed.
    /// </summary>
    public string? SyntaxError { get; init; }

    /// <summary>
    /// Gets the list of mandatory properties expected by the schema but missing in the JSON.
    /// </summary>
    public IReadOnlyList<string> MissingProperties { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the list of properties found in the JSON that do not match the schema properties.
    /// </summary>
    public IReadOnlyList<string> ExtraProperties { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the list of type mismatches where a property exists but has the wrong primitive type.
    /// </summary>
    public IReadOnlyList<string> TypeMismatches { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the list of insightful suggestions on how to correct identified errors.
    /// </summary>
    public IReadOnlyList<string> RepairSuggestions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the minimal machine-readable JSON schema representation of the target type.
    /// </summary>
    public JsonNode? Schema { get; init; }

    /// <summary>
    /// Returns a human-readable summary of the analysis.
    /// </summary>
    public string Summary()
    {
        // A schema match returns this single line, so any syntax error or list entries set
        // alongside it are not shown.
        if (MatchesSchema)
        {
            return "JSON is valid and fully conforms to schema.";
        }

        var sb = new StringBuilder();
        sb.AppendLine("JSON Analysis Summary:");
        sb.AppendLine($"  Valid Syntax: {IsValidSyntax}");
        sb.AppendLine($"  Matches Schema: {MatchesSchema}");

        // An error message that is only whitespace counts as absent.
        if (!string.IsNullOrWhiteSpace(SyntaxError))
        {
            sb.AppendLine($"  Syntax Error: {SyntaxError}");
        }

        if (MissingProperties.Count > 0)
        {
            // Prints, for example, "  Missing Properties (2): Id, Name"; an empty list prints no
            // line at all.
            sb.AppendLine($"  Missing Properties ({MissingProperties.Count}): {string.Join(", ", MissingProperties)}");
        }

        if (ExtraProperties.Count > 0)
        {
            sb.AppendLine($"  Extra Properties ({ExtraProperties.Count}): {string.Join(", ", ExtraProperties)}");
        }

        if (TypeMismatches.Count > 0)
        {
            // Mismatches and suggestions are joined with "; ", while the property lists use ", ".
            sb.AppendLine($"  Type Mismatches ({TypeMismatches.Count}): {string.Join("; ", TypeMismatches)}");
        }

        if (RepairSuggestions.Count > 0)
        {
            sb.AppendLine($"  Repair Suggestions: {string.Join("; ", RepairSuggestions)}");
        }

        // TrimEnd drops the newline added by the last AppendLine, so the summary ends without a
        // line break.
        return sb.ToString().TrimEnd();
    }
}
