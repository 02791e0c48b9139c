using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Galvaza.Shared.Json
{
	/// <summary>
	/// Provides advanced algorithms to fix structural differences, malformations, and noisy payloads from AI JSON structures.
	/// </summary>
	public static class JsonRepairExtensions
	{
		/// <summary>
		/// Attempts to repair, parse, and return the typed object for the specified JSON string.
		/// </summary>
		public static JsonRepairResult<T> RepairJson<T>(this string json) where T : new()
		{
			// A result that is not a T, including null, becomes default(T).
			JsonRepairResult<object> baseResult = json.RepairJson(typeof(T));
			return new JsonRepairResult<T>
			{
				Success = baseResult.Success,
				RepairedJson = baseResult.RepairedJson,
				RepairedObject = baseResult.RepairedObject is T tObj ? tObj : default,
				WasRepaired = baseResult.WasRepaired,
				IssuesFixed = baseResult.IssuesFixed,
				RemainingErrors = baseResult.RemainingErrors,
				Analysis = baseResult.Analysis
			};
		}

		/// <summary>
		/// Attempts to repair, parse, and return the runtime object instance for the specified JSON string and target type.
		/// </summary>
		public static JsonRepairResult<object> RepairJson(this string json, Type targetType)
		{
			List<string> issuesFixed = new List<string>();
			List<string> remainingErrors = new List<string>();

			// Empty input yields a default instance; without a public parameterless constructor
			// the result is "{}" with Success false.
			if (string.IsNullOrWhiteSpace(json))
			{
				object defaultObj = TryCreateDefaultInstance(targetType);
				string defJson = defaultObj != null ? JSonHelper.SaveAsJson(defaultObj, JSonHelper.Settings) : "{}";
				return new JsonRepairResult<object>
				{
					Success = defaultObj != null,
					RepairedJson = defJson,
					RepairedObject = defaultObj,
					WasRepaired = true,
					IssuesFixed = new[] { "Replaced empty string with default instance JSON." },
					RemainingErrors = defaultObj != null ? Array.Empty<string>() : new[] { "Could not instantiate target type." },
					Analysis = JsonAnalysisExtensions.AnalyzeJson(defJson, targetType)
				};
			}

			string workingJson = json.Trim();

			// 1. Remove Markdown code fences
			if (workingJson.Contains("```"))
			{
				// Only the first fenced block is kept; the "json" tag is optional and matched in
				// any case.
				Match codeBlockMatch = Regex.Match(workingJson, @"```(?:json)?\s*([\s\S]*?)\s*```", RegexOptions.IgnoreCase);
				if (codeBlockMatch.Success)
				{
					workingJson = codeBlockMatch.Groups[1].Value.Trim();
					issuesFixed.Add("Removed markdown code block formatting.");
				}
				else
				{
					// A lone fence, e.g. from a truncated reply, has no closing pair, so the
					// markers are just removed.
					workingJson = Regex.Replace(workingJson, @"```(?:json)?", "", RegexOptions.IgnoreCase).Trim();
					issuesFixed.Add("Stripped markdown fences.");
				}
			}

			// 2. Extract JSON inside curly braces (strip common leading/trailing text like "Here is the JSON:")
			int firstBrace = workingJson.IndexOfAny(new[] { '{', '[' });
			// Spans from the first opening to the last closing bracket of either kind, e.g. "Here
			// it is: {...} Enjoy" becomes "{...}".
			int lastBrace = workingJson.LastIndexOfAny(new[] { '}', ']' });
			if (firstBrace >= 0 && lastBrace > firstBrace)
			{
				string extracted = workingJson.Substring(firstBrace, lastBrace - firstBrace + 1).Trim();
				// Logged only when text was actually cut away.
				if (extracted.Length != workingJson.Length)
				{
					workingJson = extracted;
					issuesFixed.Add("Extracted JSON payload from surrounding text.");
				}
			}

			// 3. Remove trailing commas (ubiquitous in LLM responses)
			string decommaed = Regex.Replace(workingJson, @",\s*([}\]])", "$1");
			// Example: [1, 2, ] becomes [1, 2].
			if (decommaed != workingJson)
			{
				workingJson = decommaed;
				issuesFixed.Add("Removed trailing commas.");
			}

			// 4. Handle simple missing closing bracket/brace (LLM token truncation)
			workingJson = BalanceBrackets(workingJson, issuesFixed);

			// 5. Parse into JsonNode tree
			JsonNode rootNode = null;
			try
			{
				// The literal text "null" parses to a null node and takes the fallback below.
				rootNode = JsonNode.Parse(workingJson);
			}
			catch (Exception ex)
			{
				remainingErrors.Add($"Syntax parse failure after preliminary cleanup: {ex.Message}");
			}

			if (rootNode is null)
			{
				// With no parseable tree the default instance stands in, and Analysis describes
				// that default rather than the input.
				object defaultObj = TryCreateDefaultInstance(targetType);
				string defJson = defaultObj != null ? JSonHelper.SaveAsJson(defaultObj, JSonHelper.Settings) : "{}";
				return new JsonRepairResult<object>
				{
					Success = defaultObj != null,
					RepairedJson = defJson,
					RepairedObject = defaultObj,
					WasRepaired = true,
					IssuesFixed = issuesFixed,
					RemainingErrors = remainingErrors,
					Analysis = JsonAnalysisExtensions.AnalyzeJson(defJson, targetType)
				};
			}

			// 6. Unwrap root envelope keys (e.g. { "character": { ... } } for CharacterSheet)
			rootNode = UnwrapRootEnvelope(rootNode, targetType, issuesFixed);

			// 7. Structurally repair root node against target type properties (e.g. casing normalization, single-item to array wrapping)
			rootNode = RepairNodeAgainstType(rootNode, targetType, issuesFixed);

			// 8. Final deserialisation attempt
			object resultObj = null;
			try
			{
				// All structural repairs happen on the node tree before this single typed
				// deserialization.
				resultObj = rootNode.Deserialize(targetType, JSonHelper.Lenient);
			}
			catch (Exception ex)
			{
				remainingErrors.Add($"Deserialization error: {ex.Message}");
			}

			if (resultObj is null)
			{
				resultObj = TryCreateDefaultInstance(targetType);
				if (resultObj != null)
				{
					issuesFixed.Add($"Instantiated default instance of {targetType.Name} after deserialization fallback.");
				}
			}

			// Re-serialized from the object, so the output has the target type's shape; the raw
			// tree text is used only when no instance exists.
			string repairedJsonStr = resultObj != null ? JSonHelper.SaveAsJson(resultObj, JSonHelper.Settings) : rootNode.ToJsonString(JSonHelper.Settings);
			JsonAnalysisResult analysis = JsonAnalysisExtensions.AnalyzeJson(repairedJsonStr, targetType);
			// Also true when only formatting differs, e.g. indented input versus serializer
			// output.
			bool wasRepaired = issuesFixed.Count > 0 || !string.Equals(json.Trim(), repairedJsonStr.Trim(), StringComparison.Ordinal);

			return new JsonRepairResult<object>
			{
				Success = resultObj != null,
				RepairedJson = repairedJsonStr,
				RepairedObject = resultObj,
				WasRepaired = wasRepaired,
				IssuesFixed = issuesFixed.Distinct().ToList(),
				RemainingErrors = remainingErrors,
				Analysis = analysis
			};
		}

		/// <summary>
		/// Balances basic unclosed brackets/braces if tokens were truncated mid-stream.
		/// </summary>
		private static string BalanceBrackets(string input, List<string> issuesFixed)
		{
			// Brackets inside string literals are not counted; a backslash skips the next
			// character so an escaped quote does not end a string.
			int openCurly = 0, closeCurly = 0;
			int openSquare = 0, closeSquare = 0;
			bool inString = false;
			bool escaped = false;

			for (int i = 0; i < input.Length; i++)
			{
				char c = input[i];
				if (escaped)
				{
					escaped = false;
					continue;
				}

				if (c == '\\')
				{
					escaped = true;
					continue;
				}

				if (c == '"')
				{
					inString = !inString;
					continue;
				}

				if (!inString)
				{
					if (c == '{') openCurly++;
					else if (c == '}') closeCurly++;
					else if (c == '[') openSquare++;
					else if (c == ']') closeSquare++;
				}
			}

			// Only missing closers are added; surplus closers are left as they are.
			if (openCurly > closeCurly || openSquare > closeSquare)
			{
				StringBuilder sb = new StringBuilder(input);

				// All missing square brackets are appended before all braces, whatever the
				// nesting. Example: {"a":[1,2 becomes {"a":[1,2]}.
				while (openSquare > closeSquare)
				{
					sb.Append(']');
					closeSquare++;
				}

				while (openCurly > closeCurly)
				{
					sb.Append('}');
					closeCurly++;
				}

				issuesFixed.Add("Balanced missing closing brackets/braces.");
				return sb.ToString();
			}

			return input;
		}

		/// <summary>
		/// Unwraps single-key root JSON objects (e.g. { "character": { ... } }) when they match a known property envelope or target type.
		/// </summary>
		private static JsonNode UnwrapRootEnvelope(JsonNode node, Type targetType, List<string> issuesFixed)
		{
			// Only a single-key object whose value is an object or array is a candidate envelope.
			if (node is JsonObject jObj && jObj.Count == 1)
			{
				var firstEntry = jObj.First();
				string rootKey = firstEntry.Key;
				JsonNode rootValue = firstEntry.Value;

				if (rootValue is JsonObject || rootValue is JsonArray)
				{
					string typeName = targetType.Name;
					bool isEnvelope = false;

					// E.g. {"CharacterSheet": {...}} when the target type is named CharacterSheet.
					if (string.Equals(rootKey, typeName, StringComparison.OrdinalIgnoreCase))
					{
						isEnvelope = true;
					}
					else if (new[] { "sheet", "character", "charactersheet", "world", "data", "result", "payload" }
						.Any(w => string.Equals(w, rootKey, StringComparison.OrdinalIgnoreCase)))
					{
						isEnvelope = true;
					}

					// Not unwrapped when the target type has a property with that JSON name, since
					// the key is then real data.
					if (isEnvelope && !targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
						.Any(p => string.Equals(p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? p.Name, rootKey, StringComparison.OrdinalIgnoreCase)))
					{
						issuesFixed.Add($"Unwrapped root envelope key '{rootKey}'.");
						// Cloned so the result has no parent and can stand as a new root.
						return rootValue.DeepClone();
					}
				}
			}

			return node;
		}

		/// <summary>
		/// Recursively repairs a JsonNode tree against the expected property types of the target class.
		/// Normalizes key casing, wraps single values in arrays, stringifies objects for string properties, parses stringified objects, etc.
		/// </summary>
		private static JsonNode RepairNodeAgainstType(JsonNode node, Type targetType, List<string> issuesFixed)
		{
			// Nodes other than objects come back unchanged; objects are mutated in place and
			// returned.
			if (node is JsonObject jObj)
			{
				// Handle object target type
				if (targetType.IsClass || targetType.IsValueType)
				{
					// Get public instance properties
					PropertyInfo[] properties = targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
					// Keys are snapshotted because the renaming below changes the object while it
					// is walked.
					List<string> jsonKeys = jObj.Select(p => p.Key).ToList();

					foreach (PropertyInfo prop in properties)
					{
						// Skip ignored properties
						if (prop.GetCustomAttribute<JsonIgnoreAttribute>() is not null)
						{
							continue;
						}

						// Resolve expected JSON property name
						string propName = prop.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? prop.Name;
						Type propType = prop.PropertyType;

						// Find matching JSON key (case-insensitive)
						string matchingKey = jsonKeys.FirstOrDefault(k => string.Equals(k, propName, StringComparison.OrdinalIgnoreCase));

						if (matchingKey != null)
						{
							if (matchingKey != propName)
							{
								// Normalize casing: rename key
								JsonNode value = jObj[matchingKey];
								// Removing and re-adding moves the renamed key to the end of the
								// object.
								jObj.Remove(matchingKey);
								jObj[propName] = value?.DeepClone();
								issuesFixed.Add($"Normalized key casing: '{matchingKey}' -> '{propName}'.");
							}

							// Repair child node based on property type
							JsonNode childNode = jObj[propName];
							if (childNode != null)
							{
								jObj[propName] = RepairChildNode(childNode, propType, propName, issuesFixed);
							}
						}
					}
				}
			}

			return node;
		}

		/// <summary>
		/// Repairs a single child property node against its target type.
		/// </summary>
		private static JsonNode RepairChildNode(JsonNode childNode, Type targetType, string propName, List<string> issuesFixed)
		{
			// Nullable<T> is reduced to T, so int? is handled like int.
			Type actualType = Nullable.GetUnderlyingType(targetType) ?? targetType;

			// 1. Collection handling (Lists, Arrays, IEnumerable)
			bool isCollection = IsEnumerableType(actualType, out Type elementType);
			if (isCollection)
			{
				// Wrap single objects into arrays; a dictionary reads its entries from a JSON object
				if (childNode is not JsonArray && !(childNode is JsonObject && new[] { actualType }.Concat(actualType.GetInterfaces())
					.Any(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)))))
				{
					// Example: {"x":1} for List<Item> becomes [{"x":1}], and "a" for string[]
					// becomes ["a"]. Dictionaries keep a JSON object as is.
					JsonArray wrapped = new JsonArray();
					wrapped.Add(childNode.DeepClone());
					issuesFixed.Add($"Wrapped single element into array for property '{propName}'.");
					return wrapped;
				}
			}
			// 2. Primitive string type coercion
			else if (actualType == typeof(string))
			{
				// Example: {"a":1} for a string property becomes the string "{\"a\":1}".
				if (childNode is JsonObject || childNode is JsonArray)
				{
					// LLM returned an object/array where a string was expected. Stringify it.
					string stringified = childNode.ToJsonString(JSonHelper.Compact);
					issuesFixed.Add($"Serialized object/array into string for property '{propName}'.");
					return JsonValue.Create(stringified);
				}
			}
			// 3. Complex type object handling (recursive repair)
			else if (actualType.IsClass && actualType != typeof(string))
			{
				// The child node is a string where an object was expected
				if (childNode is JsonValue jVal && jVal.GetValueKind() == JsonValueKind.String)
				{
					// Parse stringified JSON if it looks like an object
					string strVal = jVal.ToString().Trim();
					// Only strings that look like objects are parsed; a string holding an array
					// stays a string.
					if (strVal.StartsWith("{") && strVal.EndsWith("}"))
					{
						try
						{
							JsonNode parsedStr = JsonNode.Parse(strVal);
							if (parsedStr != null)
							{
								issuesFixed.Add($"Parsed JSON string payload into object for property '{propName}'.");
								// The parsed object gets the same repair an inline object would.
								return RepairNodeAgainstType(parsedStr, actualType, issuesFixed);
							}
						}
						catch
						{
							// Keep as string if parsing fails
						}
					}
				}
				// Recursively repair child objects
				else if (childNode is JsonObject jObjChild)
				{
					return RepairNodeAgainstType(jObjChild, actualType, issuesFixed);
				}
			}

			return childNode;
		}

		/// <summary>
		/// Strings are not collections here. Arrays report their element type; otherwise the type
		/// itself or any IEnumerable&lt;T&gt; interface counts, e.g. Dictionary&lt;K,V&gt; gives
		/// KeyValuePair&lt;K,V&gt;.
		/// </summary>
		private static bool IsEnumerableType(Type type, out Type elementType)
		{
			elementType = null;
			if (type == typeof(string))
			{
				return false;
			}

			if (type.IsArray)
			{
				elementType = type.GetElementType();
				return true;
			}

			// Check IEnumerable<T> interfaces
			var enumerableInterfaces = new[] { type }.Concat(type.GetInterfaces());
			foreach (Type iface in enumerableInterfaces)
			{
				if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				{
					elementType = iface.GetGenericArguments()[0];
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Needs a public parameterless constructor; value types always succeed, while abstract
		/// types, interfaces and string yield null.
		/// </summary>
		private static object TryCreateDefaultInstance(Type type)
		{
			try
			{
				return Activator.CreateInstance(type);
			}
			catch
			{
				return null;
			}
		}
	}
}
