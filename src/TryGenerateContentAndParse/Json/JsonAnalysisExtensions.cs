/*
 * Checks raw text, usually model output, against the schema that GetJsonSchema builds for a .NET
 * type, and reports syntax errors, missing, extra and mistyped properties, and repair hints.
 * AnalyzeJson parses the text, then InspectNode walks the parsed tree and the schema side by side,
 * recursing into object properties and array items. Every finding is appended to four lists shared
 * across the whole walk, and each is keyed by a dotted path such as "stats.hp" or "items[2]".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Galvaza.Shared.Json
{
	/// <summary>
	/// Provides static extension methods to inspect and compare JSON against generated OpenAPI type schemas.
	/// </summary>
	public static class JsonAnalysisExtensions
	{
		/// <summary>
		/// Analyzes a JSON string against a target generic type schema to verify validity and contract match.
		/// </summary>
		public static JsonAnalysisResult AnalyzeJson<T>(this string json)
		{
			return AnalyzeJson(json, typeof(T));
		}

		/// <summary>
		/// Analyzes a JSON string against a target runtime type schema to verify validity and contract match.
		/// </summary>
		public static JsonAnalysisResult AnalyzeJson(this string json, Type targetType)
		{
			// The schema is built before any input check so that every result, failures included,
			// carries it.
			JsonNode targetSchema = targetType.GetJsonSchema();

			if (string.IsNullOrWhiteSpace(json))
			{
				return new JsonAnalysisResult
				{
					IsValidSyntax = false,
					MatchesSchema = false,
					SyntaxError = "JSON string is null or whitespace.",
					RepairSuggestions = new List<string> { "Provide a non-empty JSON string." },
					Schema = targetSchema
				};
			}

			JsonNode parsedNode = null;
			string syntaxError = null;
			try
			{
				parsedNode = JsonNode.Parse(json);
			}
			catch (Exception ex)
			{
				syntaxError = ex.Message;
			}

			// Besides a thrown parse error, this is also reached for the literal text "null",
			// which parses to a null node without an exception; syntaxError is then still null, so
			// the generic message below is used.
			if (parsedNode is null)
			{
				List<string> synSuggestions = new List<string> { "Fix JSON syntax errors." };
				if (json.Contains("```"))
				{
					synSuggestions.Add("Remove markdown code block fences (```json ... ```).");
				}
				// Matches a comma followed only by whitespace and then a closing brace or bracket,
				// e.g. "[1,2,]".
				if (Regex.IsMatch(json, @",\s*[}\]]"))
				{
					synSuggestions.Add("Remove trailing commas.");
				}
				return new JsonAnalysisResult
				{
					IsValidSyntax = false,
					MatchesSchema = false,
					SyntaxError = syntaxError ?? "Failed to parse JSON string.",
					RepairSuggestions = synSuggestions,
					Schema = targetSchema
				};
			}

			List<string> missingProps = new List<string>();
			List<string> extraProps = new List<string>();
			List<string> typeMismatches = new List<string>();
			List<string> suggestions = new List<string>();

			InspectNode(parsedNode, targetSchema, targetType, string.Empty, missingProps, extraProps, typeMismatches, suggestions);

			// Extra properties do not fail the match, but casing mismatches do, because they are
			// recorded as type mismatches.
			bool matchesSchema = missingProps.Count == 0 && typeMismatches.Count == 0;
			// Duplicate suggestion texts are collapsed.
			List<string> distinctSuggestions = suggestions.Distinct().ToList();

			return new JsonAnalysisResult
			{
				IsValidSyntax = true,
				MatchesSchema = matchesSchema,
				SyntaxError = null,
				MissingProperties = missingProps,
				ExtraProperties = extraProps,
				TypeMismatches = typeMismatches,
				RepairSuggestions = distinctSuggestions,
				Schema = targetSchema
			};
		}

		/// <summary>
		/// Recursively traverses a JSON node tree alongside an OpenAPI schema node definition.
		/// </summary>
		private static void InspectNode(JsonNode node, JsonNode schemaNode, Type targetType, string path, List<string> missingProps, List<string> extraProps, List<string> typeMismatches, List<string> suggestions)
		{
			// Every schema node must be a JSON object, or AsObject throws. A node with no "type"
			// leaves sType null, so no branch runs and any value is accepted there.
			JsonObject sObj = schemaNode.AsObject();
			string sType = sObj["type"]?.ToString();

			if (sType == "OBJECT")
			{
				if (node is not JsonObject jObj)
				{
					// The node is never null here: the root is checked before the call, and null
					// children are skipped by the callers.
					typeMismatches.Add(string.IsNullOrEmpty(path) ? $"Root expected OBJECT, got {node.GetValueKind()}" : $"Property '{path}' expected OBJECT, got {node.GetValueKind()}");
					suggestions.Add($"Convert property '{path}' to a JSON object.");
					return;
				}

				// An object schema without "properties" accepts any keys and checks nothing
				// inside.
				if (sObj.TryGetPropertyValue("properties", out JsonNode propsNode) && propsNode is JsonObject propsMap)
				{
					// Extract schema properties
					List<string> schemaPropNames = propsMap.Select(p => p.Key).ToList();
					List<string> jsonPropNames = jObj.Select(p => p.Key).ToList();

					// Dictionary for tracking case-insensitive matches
					Dictionary<string, string> schemaPropMap = schemaPropNames.ToDictionary(k => k.ToLowerInvariant(), k => k);

					foreach (string schemaPropName in schemaPropNames)
					{
						string propPath = string.IsNullOrEmpty(path) ? schemaPropName : $"{path}.{schemaPropName}";
						// Takes the first JSON key that matches ignoring case. For example, schema
						// "name" against JSON "Name" is a match, recorded as a casing mismatch
						// below, and its value is still inspected.
						string matchedJsonName = jsonPropNames.FirstOrDefault(k => string.Equals(k, schemaPropName, StringComparison.OrdinalIgnoreCase));

						if (matchedJsonName is null)
						{
							missingProps.Add(propPath);
							suggestions.Add($"Add missing property '{propPath}'.");
						}
						else
						{
							if (matchedJsonName != schemaPropName)
							{
								typeMismatches.Add($"Property '{propPath}' casing mismatch: '{matchedJsonName}' vs expected '{schemaPropName}'");
								suggestions.Add($"Normalize key casing for '{matchedJsonName}' -> '{schemaPropName}'.");
							}

							JsonNode childNode = jObj[matchedJsonName];
							JsonNode childSchema = propsMap[schemaPropName];

							// A JSON null value is neither reported nor inspected, so null passes
							// for any property type.
							if (childNode is not null && childSchema is not null)
							{
								InspectNode(childNode, childSchema, typeof(object), propPath, missingProps, extraProps, typeMismatches, suggestions);
							}
						}
					}

					// Find any extra properties not present in schema
					foreach (string jsonPropName in jsonPropNames)
					{
						// The check ignores case, so a key already reported as a casing mismatch
						// is not also listed as extra.
						if (!schemaPropMap.ContainsKey(jsonPropName.ToLowerInvariant()))
						{
							string propPath = string.IsNullOrEmpty(path) ? jsonPropName : $"{path}.{jsonPropName}";
							extraProps.Add(propPath);
						}
					}
				}
			}
			else if (sType == "ARRAY")
			{
				if (node is not JsonArray jArr)
				{
					// A root value is reported as "Root" rather than as an empty path.
					string targetPath = string.IsNullOrEmpty(path) ? "Root" : path;
					typeMismatches.Add($"Property '{targetPath}' expected ARRAY, got {node.GetValueKind()}");
					suggestions.Add($"Wrap single value in property '{targetPath}' into a JSON array.");
					return;
				}

				if (sObj.TryGetPropertyValue("items", out JsonNode itemsSchema) && itemsSchema is not null)
				{
					for (int i = 0; i < jArr.Count; i++)
					{
						JsonNode childNode = jArr[i];
						if (childNode is not null)
						{
							// Item paths append the index, e.g. "tags[0]"; items of a root array
							// get paths such as "[0]".
							InspectNode(childNode, itemsSchema, typeof(object), $"{path}[{i}]", missingProps, extraProps, typeMismatches, suggestions);
						}
					}
				}
			}
			else if (sType == "STRING")
			{
				if (node is not JsonValue jVal || jVal.GetValueKind() != JsonValueKind.String)
				{
					typeMismatches.Add($"Property '{path}' expected STRING, got {node.GetValueKind()}");
					suggestions.Add($"Convert property '{path}' value to a string.");
				}
			}
			else if (sType == "INTEGER" || sType == "NUMBER")
			{
				// Numeric strings are accepted. "12.5" passes and "abc" fails. INTEGER is not
				// checked for a fractional part, so "12.5" and the number 12.5 both pass it.
				if (node is JsonValue jVal && jVal.GetValueKind() == JsonValueKind.String)
				{
					string strVal = jVal.ToString();
					if (!double.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
					{
						typeMismatches.Add($"Property '{path}' expected {sType}, got non-numeric string '{strVal}'");
						suggestions.Add($"Convert property '{path}' string value to a number.");
					}
				}
				else if (node is not JsonValue numVal || (numVal.GetValueKind() != JsonValueKind.Number && numVal.GetValueKind() != JsonValueKind.String))
				{
					typeMismatches.Add($"Property '{path}' expected {sType}, got {node.GetValueKind()}");
					suggestions.Add($"Convert property '{path}' to a number.");
				}
			}
			else if (sType == "BOOLEAN")
			{
				if (node is JsonValue jVal && jVal.GetValueKind() == JsonValueKind.String)
				{
					// Accepted strings, ignoring case, are true, false, 1, 0, yes and no. So "Yes"
					// passes and "y" fails.
					string strVal = jVal.ToString().ToLowerInvariant();
					if (strVal != "true" && strVal != "false" && strVal != "1" && strVal != "0" && strVal != "yes" && strVal != "no")
					{
						typeMismatches.Add($"Property '{path}' expected BOOLEAN, got string '{jVal}'");
						suggestions.Add($"Convert property '{path}' string value to a boolean.");
					}
				}
				else if (node is not JsonValue boolVal || (boolVal.GetValueKind() != JsonValueKind.True && boolVal.GetValueKind() != JsonValueKind.False && boolVal.GetValueKind() != JsonValueKind.String))
				{
					typeMismatches.Add($"Property '{path}' expected BOOLEAN, got {node.GetValueKind()}");
					suggestions.Add($"Convert property '{path}' to a boolean.");
				}
			}
		}
	}
}
