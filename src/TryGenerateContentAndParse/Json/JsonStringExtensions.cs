using System.Text.Json;

namespace Galvaza.Shared.Json
{
	public static class JsonStringExtensions
	{
		/// <summary>
		/// Checks if the string content is syntactically valid JSON.
		/// </summary>
		public static bool IsValidJson(this string json)
		{
			// Null or whitespace is rejected without parsing.
			if (string.IsNullOrWhiteSpace(json))
			{
				return false;
			}

			try
			{
				using JsonDocument doc = JsonDocument.Parse(json);
				// The document rents pooled memory, so it is disposed even when only syntax is
				// checked.
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Formats the JSON string with indentation and line breaks for readability.
		/// </summary>
		public static string PrettifyJson(this string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return json;
			}

			try
			{
				using JsonDocument doc = JsonDocument.Parse(json);
				// Invalid JSON comes back unchanged rather than throwing; minifying differs only
				// in using the compact options.
				return JsonSerializer.Serialize(doc.RootElement, JSonHelper.Settings);
			}
			catch
			{
				return json;
			}
		}

		/// <summary>
		/// Minifies the JSON string by removing all unnecessary whitespace and formatting characters.
		/// </summary>
		public static string MinifyJson(this string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return json;
			}

			try
			{
				using JsonDocument doc = JsonDocument.Parse(json);
				return JsonSerializer.Serialize(doc.RootElement, JSonHelper.Compact);
			}
			catch
			{
				return json;
			}
		}
	}
}
