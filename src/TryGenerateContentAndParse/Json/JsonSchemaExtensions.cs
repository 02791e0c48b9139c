using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json
{
	/// <summary>
	/// Provides extension methods to generate and extract clean OpenAPI 3.0 / JSON Schema representations from source code data types.
	/// </summary>
	public static class JsonSchemaExtensions
	{
		/// <summary>
		/// Generates a schema JSON object definition from the specified type (compatible with OpenAI/Gemini OpenAPI specs).
		/// </summary>
		public static JsonNode GetJsonSchema(this Type type, HashSet<string> excludedProperties = null)
		{
			// Each call starts with an empty type set, so nothing carries over between calls;
			// excludedProperties is passed on as given.
			return JsonSheetSchema.BuildSchema(type, new HashSet<Type>(), excludedProperties);
		}
	}
}
