/*
 * Checks AnalyzeJson against the Quest and Place sample types. It covers a conforming payload, a
 * lenient one with string-encoded values and an unknown key, mismatches of each kind, missing
 * properties, a non-object root, and syntax failures. Each test reads the result through its
 * flags, lists and Summary text, so the expected strings here fix the exact wording and order the
 * analyzer produces.
 */
using System.Collections.Generic;
using System.Linq;
using Galvaza.Shared.Json;
using Xunit;

namespace Galvaza.Shared.Tests;

/// <summary>
/// Nested object type, so Quest.Place exercises the OBJECT check and, in the repair tests,
/// key-casing fixes one level down.
/// </summary>
public class Place
{
    public string? Name { get; set; }
}

/// <summary>
/// Target type shared by the analysis and repair tests, with one property of each checked kind:
/// string, integer, boolean, string list and nested object.
/// </summary>
public class Quest
{
    public string? Title { get; set; }
    public int Reward { get; set; }
    public bool Done { get; set; }
    public List<string> Steps { get; set; } = new();
    public Place? Place { get; set; }
}

public class AnalysisTests
{
    [Fact]
    public void ConformingPayloadMatches()
    {
        var analysis = "{\"Title\":\"t\",\"Reward\":5,\"Done\":true,\"Steps\":[\"a\"],\"Place\":{\"Name\":\"x\"}}".AnalyzeJson<Quest>();
        Assert.Equal("JSON is valid and fully conforms to schema.", analysis.Summary());

        // The strings "5" and "yes" still count as matching, while the unknown key Bonus is only
        // listed as an extra property; this call also uses the Type overload.
        var lenient = "{\"Title\":\"t\",\"Reward\":\"5\",\"Done\":\"yes\",\"Steps\":[],\"Place\":{\"Name\":\"x\"},\"Bonus\":1}".AnalyzeJson(typeof(Quest));
        Assert.True(lenient.MatchesSchema);
        Assert.Equal(new[] { "Bonus" }, lenient.ExtraProperties);
    }

    [Fact]
    public void MismatchesAreListedByKind()
    {
        // Each property breaks a different rule, and the lowercase title is reported as a casing
        // mismatch rather than as a missing property.
        var analysis = "{\"title\":\"t\",\"Reward\":\"many\",\"Done\":\"maybe\",\"Steps\":\"a\",\"Place\":[1]}".AnalyzeJson<Quest>();
        Assert.True(analysis.IsValidSyntax);
        Assert.False(analysis.MatchesSchema);
        Assert.Equal(new[]
        {
            "Property 'Title' casing mismatch: 'title' vs expected 'Title'",
            "Property 'Reward' expected INTEGER, got non-numeric string 'many'",
            "Property 'Done' expected BOOLEAN, got string 'maybe'",
            "Property 'Steps' expected ARRAY, got String",
            "Property 'Place' expected OBJECT, got Array",
        }, analysis.TypeMismatches);
        Assert.Contains("Wrap single value in property 'Steps' into a JSON array.", analysis.RepairSuggestions);

        // Place is absent, so it is the only missing property, and Steps[0] shows that array items
        // are checked under an indexed path.
        analysis = "{\"Title\":{},\"Reward\":true,\"Done\":1,\"Steps\":[1]}".AnalyzeJson<Quest>();
        Assert.Equal(new[] { "Place" }, analysis.MissingProperties);
        Assert.Equal(new[]
        {
            "Property 'Title' expected STRING, got Object",
            "Property 'Reward' expected INTEGER, got True",
            "Property 'Done' expected BOOLEAN, got Number",
            "Property 'Steps[0]' expected STRING, got Number",
        }, analysis.TypeMismatches);
        Assert.Contains("Missing Properties (1): Place", analysis.Summary());

        // A top-level array is reported under the name Root instead of a property name.
        Assert.Equal(new[] { "Root expected OBJECT, got Array" }, "[1]".AnalyzeJson<Quest>().TypeMismatches);
    }

    [Fact]
    public void SyntaxErrorsSuggestFixes()
    {
        // The fenced payload with a trailing comma fails to parse, and each detected cause adds
        // its own suggestion after the general syntax one.
        var analysis = "```json\n{\"Title\": \"t\",}\n```".AnalyzeJson<Quest>();
        Assert.False(analysis.IsValidSyntax);
        Assert.NotNull(analysis.SyntaxError);
        Assert.Equal(new[] { "Fix JSON syntax errors.", "Remove markdown code block fences (```json ... ```).", "Remove trailing commas." }, analysis.RepairSuggestions);

        // Whitespace-only input gets a fixed error message yet still carries a schema.
        var empty = " ".AnalyzeJson<Quest>();
        Assert.Equal("JSON string is null or whitespace.", empty.SyntaxError);
        Assert.Contains("Valid Syntax: False", empty.Summary());
        Assert.NotNull(empty.Schema);
    }
}
