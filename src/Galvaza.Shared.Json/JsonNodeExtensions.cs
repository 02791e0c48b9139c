using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.Json;

/// <summary>
/// Provides advanced utility methods for merging and serializing JSON node objects.
/// </summary>
public static class JsonNodeExtensions
{
	/// <summary>
	/// Merges a <paramref name="secondary"/> JSON node object into a <paramref name="target"/> JSON node object.
	/// </summary>
	public static JsonObject Merge(this JsonObject target, JsonObject secondary)
	{
		// Keys from secondary overwrite target's same-named keys; target is changed in place and
		// returned.
		foreach ((string key, JsonNode value) in secondary)
		{
			// A node can have only one parent, so each value is cloned before it is attached to
			// target.
			target[key] = value?.DeepClone();
		}
		return target;
	}

	/// <summary>
	/// Try to get the property node specified by the name. Deserializes the JSON payload to <typeparamref name="T"/> if present.
	/// </summary>
	public static bool TryGetPropertyValue<T>(this JsonObject target, string propertyName, out T value)
	{
		value = default;
		// A property holding JSON null counts as absent; a failed deserialization also yields
		// false with value left at default.
		if (target.TryGetPropertyValue(propertyName, out var jsonNode) && jsonNode is not null)
		{
			try
			{
				value = jsonNode.Deserialize<T>(JSonHelper.Settings);
				return true;
			}
			catch
			{
				return false;
			}
		}
		return false;
	}
}
