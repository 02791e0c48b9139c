/*
 * Checks GetJsonSchema on Sheet. Sheet holds one property of each kind the schema maps, plus an
 * ignored, a renamed, an excluded and a self-referencing property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Galvaza.Shared.Json;
using Xunit;

namespace Galvaza.Shared.Tests;

public enum Role { Warrior, Mage }

public class Sheet
{
    public int Level { get; set; }
    public long? Gold { get; set; }
    public double Speed { get; set; }
    public bool Alive { get; set; }
    public Guid Id { get; set; }
    public DateTime Born { get; set; }
    public Role Role { get; set; }
    public List<string> Skills { get; set; } = new();
    public Dictionary<string, int> Stats { get; set; } = new();
    public Item? Pet { get; set; }
    /// <summary>
    /// Refers back to Sheet, so building the schema has to stop this recursion.
    /// </summary>
    public Sheet? Parent { get; set; }

    [JsonIgnore]
    public string? Hidden { get; set; }

    [JsonPropertyName("title")]
    public string? Name { get; set; }

    public object? Extra { get; set; }
}

public class SchemaTests
{
    [Fact]
    public void SchemaDescribesEachKind()
    {
        // Extra is passed in the exclusion set, so it is left out just like the JsonIgnore
        // property.
        var schema = typeof(Sheet).GetJsonSchema(new HashSet<string> { "Extra" })!;
        var properties = schema["properties"]!;

        Assert.Equal("OBJECT", (string?)schema["type"]);
        Assert.Equal("INTEGER", (string?)properties["Level"]!["type"]);
        // A nullable long maps to INTEGER, the same as int.
        Assert.Equal("INTEGER", (string?)properties["Gold"]!["type"]);
        Assert.Equal("NUMBER", (string?)properties["Speed"]!["type"]);
        Assert.Equal("BOOLEAN", (string?)properties["Alive"]!["type"]);
        // Guid and DateTime are described in text rather than given a type of their own.
        Assert.Contains("UUID", (string?)properties["Id"]!["description"]);
        Assert.Contains("ISO 8601", (string?)properties["Born"]!["description"]);
        Assert.Equal("[\"Warrior\",\"Mage\"]", properties["Role"]!["enum"]!.ToJsonString());
        Assert.Equal("STRING", (string?)properties["Skills"]!["items"]!["type"]);
        // A dictionary becomes an array of entries whose Value property takes the dictionary's
        // value type.
        Assert.Equal("INTEGER", (string?)properties["Stats"]!["items"]!["properties"]!["Value"]!["type"]);
        Assert.Equal("ARRAY", (string?)properties["Pet"]!["properties"]!["Skills"]!["type"]);
        // A type already being described, here Item through Next and Sheet through Parent, falls
        // back to STRING instead of nesting again.
        Assert.Equal("STRING", (string?)properties["Pet"]!["properties"]!["Next"]!["type"]);
        Assert.Equal("STRING", (string?)properties["Parent"]!["type"]);
        // The JsonPropertyName name replaces the property's own name.
        Assert.Equal("STRING", (string?)properties["title"]!["type"]);
        Assert.Null(properties["Hidden"]);
        Assert.Null(properties["Name"]);
        Assert.Null(properties["Extra"]);
        // Sheet has 14 properties; dropping Hidden and Extra leaves 12, so every described
        // property, nullable ones included, is required.
        Assert.Equal(12, schema["required"]!.AsArray().Count);
    }
}
