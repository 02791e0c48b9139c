/*
 * Drives RepairJson over generated-style replies: one with prose, fences, an envelope key, wrong
 * casing and wrong value shapes, a truncated one, unusable ones and a valid one. The IssuesFixed
 * lists fix both the wording and the order of the repair steps, and RemainingErrors shows what
 * could not be resolved.
 */
using System.Collections.Generic;
using Galvaza.Shared.Json;
using Xunit;

namespace Galvaza.Shared.Tests;

/// <summary>
/// Dictionary target, used to check that the outer key is recased while the dictionary's own keys
/// keep their spelling.
/// </summary>
public class Scores
{
    public Dictionary<string, int> Data { get; set; } = new();
}

public class RepairTests
{
    [Fact]
    public void GeneratedReplyIsRepaired()
    {
        // The reply wraps the object in prose, a json fence and a result envelope, and ends with a
        // trailing comma. It gives Title as an object, Steps as a single string and Place as a
        // string holding JSON.
        var reply = "Sure! Here it is:\n```json\n{\"result\": {\"title\": {\"text\": \"Save\"}, \"reward\": 5, \"steps\": \"go\",\n"
            + " \"Place\": \"{\\\"name\\\": \\\"Rivendell\\\"}\", \"Done\": true,}}\n```\nEnjoy.";

        var result = reply.RepairJson<Quest>();

        Assert.True(result.Success);
        Assert.True(result.WasRepaired);
        Assert.Equal("{\"text\":\"Save\"}", result.RepairedObject!.Title);
        Assert.Equal((5, true), (result.RepairedObject.Reward, result.RepairedObject.Done));
        Assert.Equal(new[] { "go" }, result.RepairedObject.Steps);
        Assert.Equal("Rivendell", result.RepairedObject.Place!.Name);
        // Text cleanup comes first, then the envelope is removed, then each property is recased
        // before its value shape is fixed, including the nested name inside Place.
        Assert.Equal(new[]
        {
            "Removed markdown code block formatting.",
            "Removed trailing commas.",
            "Unwrapped root envelope key 'result'.",
            "Normalized key casing: 'title' -> 'Title'.",
            "Serialized object/array into string for property 'Title'.",
            "Normalized key casing: 'reward' -> 'Reward'.",
            "Normalized key casing: 'steps' -> 'Steps'.",
            "Wrapped single element into array for property 'Steps'.",
            "Parsed JSON string payload into object for property 'Place'.",
            "Normalized key casing: 'name' -> 'Name'.",
        }, result.IssuesFixed);
        Assert.True(result.Analysis!.MatchesSchema);
        Assert.Contains("Repair Outcome for Quest: SUCCESS", result.Summary());

        var prose = "The quest: {\"Title\": \"t\"} as asked.".RepairJson<Quest>();
        Assert.Equal("t", prose.RepairedObject!.Title);
        Assert.Contains("Extracted JSON payload from surrounding text.", prose.IssuesFixed);

        // Only the outer key becomes Data; the dictionary key str stays as written.
        var scores = "{\"data\": {\"str\": 5}}".RepairJson<Scores>();
        Assert.Equal(5, scores.RepairedObject!.Data["str"]);
    }

    [Fact]
    public void TruncatedReplyIsClosed()
    {
        // An unclosed fence with an unclosed array and object; this path reports the fence fix
        // with a different message than the complete fenced reply above.
        var result = "```json\n{\"Title\": \"t\", \"Steps\": [\"a\", \"b\"".RepairJson<Quest>();
        Assert.Equal(new[] { "a", "b" }, result.RepairedObject!.Steps);
        Assert.Contains("Stripped markdown fences.", result.IssuesFixed);
        Assert.Contains("Balanced missing closing brackets/braces.", result.IssuesFixed);
    }

    [Fact]
    public void UnusableReplyGivesDefaultInstance()
    {
        // Empty input still counts as a success and yields a default Quest.
        var empty = "".RepairJson<Quest>();
        Assert.True(empty.Success);
        Assert.Equal(new[] { "Replaced empty string with default instance JSON." }, empty.IssuesFixed);
        Assert.Equal(0, empty.RepairedObject!.Reward);

        // Text that cannot be parsed yields a default instance with exactly one syntax error.
        var unparsable = "I could not make that quest {".RepairJson(typeof(Quest));
        Assert.IsType<Quest>(unparsable.RepairedObject);
        Assert.StartsWith("Syntax parse failure", Assert.Single(unparsable.RemainingErrors));
        Assert.Contains("Remaining Errors (1):", unparsable.Summary());

        // The syntax is valid, but many cannot become an int, so deserialization fails and a
        // default instance is used, with one remaining error.
        var wrongType = "{\"Reward\": \"many\"}".RepairJson<Quest>();
        Assert.StartsWith("Deserialization error", Assert.Single(wrongType.RemainingErrors));
        Assert.Contains("Instantiated default instance of Quest after deserialization fallback.", wrongType.IssuesFixed);
    }

    [Fact]
    public void ValidPayloadIsKept()
    {
        // A payload written by SaveAsJson comes back unchanged, with no fixes recorded.
        var json = new Quest { Title = "t", Steps = { "a" }, Place = new Place { Name = "x" } }.SaveAsJson();
        var result = json.RepairJson<Quest>();
        Assert.False(result.WasRepaired);
        Assert.Empty(result.IssuesFixed);
        Assert.Equal(json, result.RepairedJson);
    }
}
