using System;
using System.IO;

using Galvaza.Shared.Files;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Galvaza.Shared.Json;

/// <summary>
/// Settings must stay declared first. Static initializers run in text order, and Compact, NoLoop
/// and Lenient each copy it when they are built.
/// </summary>
public static class JSonHelper
{
    /// <summary>
    /// Default JSON serializer options with indentation and case-insensitive property name matching.
    /// </summary>
    public static readonly JsonSerializerOptions Settings = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Compact JSON serializer options without indentation (compact single-line).
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new(Settings)
    {
        WriteIndented = false,
    };

    /// <summary>
    /// JSON serializer options that handle circular references safely by ignoring self-referencing cycles.
    /// </summary>
    public static readonly JsonSerializerOptions NoLoop = new(Settings)
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };

    /// <summary>
    /// Lenient JSON serializer options supporting trailing commas, JSON comments, and string-quoted numbers or NaN.
    /// </summary>
    public static readonly JsonSerializerOptions Lenient = new(Settings)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Creates a new serializer instance with a custom recursion depth.
    /// </summary>
    /// <param name="depth">The maximum recursion depth limit.</param>
    public static JsonSerializerOptions Deep(int depth) => new(NoLoop)
    {
        MaxDepth = depth
    };

    /// <summary>
    /// A string is returned as is and taken to be JSON already, so "abc" comes back as abc rather
    /// than quoted. A null settings argument means Settings.
    /// </summary>
    public static string SaveAsJson<T>(this T data, JsonSerializerOptions settings = null!)
    {
        if (data is string json)
        {
            return json;
        }

        return JsonSerializer.Serialize(data, settings ?? Settings);
    }

    public static T Save<T>(this T data, FileInfo filename, JsonSerializerOptions settings = null!)
    {
        return data.Save(filename.FullName, settings ?? Settings);
    }

    /// <summary>
    /// Overwrites any existing file and returns data so calls can be chained.
    /// </summary>
    public static T Save<T>(this T data, string filename, JsonSerializerOptions settings = null!)
    {
        var f = filename.GetFile();

        File.WriteAllText(f.FullName, data.SaveAsJson(settings));

        return data;
    }


    /// <summary>
    /// Load this JSon.
    /// Use default settings for deserialization.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="json"> json string</param>
    /// <returns> the created object</returns>
    public static T LoadFromThis<T>(this string json)
        where T : new()
    {
        // Uses the serializer defaults, not Settings, so property names match case-sensitively.
        // The input "null" yields null here, with no fallback to new T().
        return JsonSerializer.Deserialize<T>(json)!;
    }

    /// <summary>
    /// Load from the JSon.
    /// Use default settings for deserialization.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="json"> json string</param>
    /// <returns> the created object</returns>
    public static T LoadFromJson<T>(this string json)
        where T : new()
    {
        // A null result, as from the literal null, is replaced by new T(); malformed JSON still
        // throws JsonException.
        T? result = JsonSerializer.Deserialize<T>(json);
        if (result == null)
            return new T();
        else
            return result;
    }


    /// <summary> Load the specified file which is in JSon.
    /// Use default settings for deserialization.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="filename"> json file path</param>
    /// <returns> the created object</returns>
    public static T Load<T>(this string filename)
        where T : new()
    {
        // The whole file is read into memory, and options are the serializer defaults, as in
        // LoadFromJson.
        T? result = JsonSerializer.Deserialize<T>(File.ReadAllText(filename.GetFile().FullName));
        if (result == null)
            return new T();
        else
            return result;
    }

    /// <summary> Load the specified file which is in JSon.
    /// Use default settings for deserialization.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="file"> json file</param>
    /// <returns> the created object</returns>
    public static T Load<T>(this FileInfo file)
        where T : new()
    {
        return file.FullName.Load<T>();
    }
}
