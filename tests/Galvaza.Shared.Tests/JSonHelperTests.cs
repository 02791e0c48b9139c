/*
 * Exercises JSonHelper: saving and loading through paths and FileInfo, the preset options Compact,
 * Lenient, NoLoop and Deep, loading from strings, JsonObject merging, typed property reads, and
 * the string helpers that validate, prettify and minify. Round trips are compared by serializing
 * both sides with SaveAsJson, since Item defines no equality of its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvaza.Shared.Json;
using Xunit;

namespace Galvaza.Shared.Tests;

/// <summary>
/// Next lets an Item point to itself or to a chain of items, so the tests can build a reference
/// cycle or a nesting of chosen depth.
/// </summary>
public class Item
{
    public string? Name { get; set; }
    public int Level { get; set; }
    public List<string> Skills { get; set; } = new();
    public Item? Next { get; set; }
}

public class JSonHelperTests
{
    [Fact]
    public void SaveAndLoadThroughNewFolders()
    {
        // A random folder under the temp path keeps runs apart, and the finally block deletes it
        // whatever the outcome.
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var item = new Item { Name = "Arwen", Level = 7, Skills = { "archery" } };
        try
        {
            // Neither folder exists yet, so both Save overloads must create the missing
            // directories.
            var byName = Path.Combine(root, "a", "b", "item.json");
            var byFile = new FileInfo(Path.Combine(root, "c", "item.json"));
            item.Save(byName);
            item.Save(byFile);

            Assert.Equal(item.SaveAsJson(), byName.Load<Item>().SaveAsJson());
            Assert.Equal(item.SaveAsJson(), byFile.Load<Item>().SaveAsJson());

            // The self reference makes the default options throw, and the earlier file still loads
            // with its old name afterwards.
            item.Next = item;
            Assert.Throws<JsonException>(() => item.Save(byName));
            Assert.Equal("Arwen", byName.Load<Item>().Name);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SaveAsJsonFollowsEachPreset()
    {
        var item = new Item { Name = "Arwen" };
        // A string is returned as is rather than quoted as a JSON string.
        Assert.Equal("raw text", "raw text".SaveAsJson());
        // Compact omits the null Name and Next and writes no whitespace.
        Assert.Equal("{\"Level\":0,\"Skills\":[]}", new Item().SaveAsJson(JSonHelper.Compact));
        // Default output equals the compact form prettified, and Lenient writes the same text as
        // the default.
        Assert.Equal(item.SaveAsJson(JSonHelper.Compact).PrettifyJson(), item.SaveAsJson());
        Assert.Equal(item.SaveAsJson(), item.SaveAsJson(JSonHelper.Lenient));

        item.Next = item;
        Assert.Throws<JsonException>(() => item.SaveAsJson());
        // NoLoop and Deep(8) both write the cycle without throwing.
        Assert.True(item.SaveAsJson(JSonHelper.NoLoop).IsValidJson());
        Assert.True(item.SaveAsJson(JSonHelper.Deep(8)).IsValidJson());

        // Three nested items exceed a depth of 2, so this chain throws.
        item.Next = new Item { Next = new Item() };
        Assert.Throws<JsonException>(() => item.SaveAsJson(JSonHelper.Deep(2)));
    }

    [Fact]
    public void LenientReadsWhatGeneratedRepliesHold()
    {
        // Lenient matches the lowercase key, reads the quoted number, and skips the comment and
        // both trailing commas.
        var item = JsonSerializer.Deserialize<Item>("{ \"level\": \"7\", /* note */ \"Skills\": [\"a\",], }", JSonHelper.Lenient)!;
        Assert.Equal(7, item.Level);
        Assert.Single(item.Skills);
    }

    [Fact]
    public void LoadFromStrings()
    {
        var item = "{\"Name\":\"Arwen\",\"Level\":7}".LoadFromThis<Item>();
        Assert.Equal(("Arwen", 7), (item.Name, item.Level));
        Assert.Equal(7, "{\"Level\":7}".LoadFromJson<Item>().Level);
        // For the literal null, LoadFromJson gives a new instance whereas LoadFromThis gives null.
        Assert.NotNull("null".LoadFromJson<Item>());
        Assert.Null("null".LoadFromThis<Item>());
    }

    [Fact]
    public void MergeCopiesLaterValuesOver()
    {
        var target = new JsonObject { ["a"] = 1, ["b"] = 1 };
        var secondary = new JsonObject { ["b"] = 2, ["c"] = new JsonObject { ["x"] = 1 } };

        // After merging, b takes the secondary value; changing secondary's nested object
        // afterwards does not reach target, so c was copied, and secondary keeps both its keys.
        target.Merge(secondary);
        secondary["c"]!["x"] = 5;

        Assert.Equal("{\"a\":1,\"b\":2,\"c\":{\"x\":1}}", target.ToJsonString());
        Assert.Equal(2, secondary.Count);
    }

    [Fact]
    public void TryGetPropertyValueIsTyped()
    {
        var node = new JsonObject { ["level"] = 7, ["name"] = "Arwen" };

        // Succeeds only when the key exists and its value reads as int; a string value or a
        // missing key gives false.
        Assert.True(node.TryGetPropertyValue<int>("level", out var level));
        Assert.Equal(7, level);
        Assert.False(node.TryGetPropertyValue<int>("name", out _));
        Assert.False(node.TryGetPropertyValue<int>("missing", out _));
    }

    [Fact]
    public void StringHelpersKeepInvalidInput()
    {
        Assert.True("{\"a\":[1]}".IsValidJson());
        Assert.False("{\"a\":".IsValidJson());
        Assert.False(" ".IsValidJson());

        // Leading whitespace is accepted and two-space indents are written; line endings are
        // normalized so the check holds on any platform.
        Assert.Equal("{\n  \"a\": [\n    1\n  ]\n}", " {\"a\": [1]}".PrettifyJson().ReplaceLineEndings("\n"));
        Assert.Equal("{\"a\":[1]}", "{\n  \"a\": [ 1 ]\n}".MinifyJson());
        // Invalid, empty and blank input all come back unchanged from both helpers.
        foreach (var bad in new[] { "{\"a\":", "", " " })
        {
            Assert.Equal(bad, bad.PrettifyJson());
            Assert.Equal(bad, bad.MinifyJson());
        }
    }
}
