/*
 * Checks the JsonDouble, JsonTimeSpan and JsonVersion attributes on Measures through SaveAsJson
 * and LoadFromJson, first with readable values and then with values that must fall back.
 */
using System;
using System.Text.Json;
using Galvaza.Shared.Json;
using Xunit;

namespace Galvaza.Shared.Tests;

public class Measures
{
    /// <summary>
    /// Rounds to two decimals in both directions: 3.14159 is written as 3.14 and 2.71828 is read as
    /// 2.72.
    /// </summary>
    [JsonDouble(2)]
    public double Ratio { get; set; }

    /// <summary>
    /// Without a format the span is written in constant form, 1.02:03:04, and a bare number on read
    /// is taken as seconds, so 90 gives ninety seconds.
    /// </summary>
    [JsonTimeSpan]
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// The custom format writes 07:45, yet a value in another form, such as 1.02:03:04, is still
    /// read.
    /// </summary>
    [JsonTimeSpan(@"hh\:mm")]
    public TimeSpan Clock { get; set; }

    [JsonVersion]
    public Version? Version { get; set; }
}

public class ConverterTests
{
    [Fact]
    public void AttributesConvertOnWriteAndRead()
    {
        var measures = new Measures
        {
            Ratio = 3.14159,
            Duration = new TimeSpan(1, 2, 3, 4),
            Clock = new TimeSpan(7, 45, 0),
            Version = new Version(1, 2, 3),
        };

        Assert.Equal("{\"Ratio\":3.14,\"Duration\":\"1.02:03:04\",\"Clock\":\"07:45\",\"Version\":\"1.2.3\"}", measures.SaveAsJson(JSonHelper.Compact));

        var read = "{\"Ratio\":2.71828,\"Duration\":90,\"Clock\":\"08:30\",\"Version\":\"1.2.3\"}".LoadFromJson<Measures>();
        Assert.Equal(2.72, read.Ratio);
        Assert.Equal(TimeSpan.FromSeconds(90), read.Duration);
        Assert.Equal(new TimeSpan(8, 30, 0), read.Clock);
        Assert.Equal(new Version(1, 2, 3), read.Version);

        // Lenient options also accept the ratio as a quoted string and still round it.
        Assert.Equal(2.72, JsonSerializer.Deserialize<Measures>("{\"Ratio\":\"2.71828\"}", JSonHelper.Lenient)!.Ratio);
    }

    [Fact]
    public void UnreadableValuesFallBack()
    {
        // An unreadable Duration falls back to zero and an unreadable Version to null instead of
        // throwing.
        var read = "{\"Duration\":\"soon\",\"Clock\":\"1.02:03:04\",\"Version\":\"not a version\"}".LoadFromJson<Measures>();
        Assert.Equal(TimeSpan.Zero, read.Duration);
        Assert.Equal(new TimeSpan(1, 2, 3, 4), read.Clock);
        Assert.Null(read.Version);

        Assert.Null("{\"Version\":null}".LoadFromJson<Measures>().Version);
        // A null Version is left out of the default output.
        Assert.DoesNotContain("Version", new Measures().SaveAsJson());
    }
}
