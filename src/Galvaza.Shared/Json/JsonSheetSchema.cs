using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.Json;

/// <summary>
/// Provides helper utilities to dynamically construct a machine-readable JSON schema tree for C# types.
/// </summary>
public static class JsonSheetSchema
{
    /// <summary>
    /// Dynamically generates a valid JSON Schema tree for a specific C# type.
    /// </summary>
    /// <param name="type">The target C# type.</param>
    /// <param name="visited">Set of types currently on the recursion stack for cycle detection.</param>
    /// <param name="excludedProperties">An optional string set of property names to exclude from the schema (can be the C# property name or JSON name).</param>
    /// <returns>A <see cref="JsonNode" /> representing the schema of the given type.</returns>
    public static JsonNode BuildSchema(Type type, HashSet<Type> visited, HashSet<string>? excludedProperties = null)
    {
        // Unwrap nullable value types (e.g. int? -> int)
        type = UnwrapNullable(type);

        // Handle primitive types, DateTime, Guid, strings, enums, and special cases
        if (type == typeof(Guid))
        {
            // Type names are upper-case, and the OBJECT test further down compares against that
            // spelling. Guid and the date types must be matched here, because as non-primitive
            // structs they would otherwise reach the object branch.
            return new JsonObject { ["type"] = "STRING", ["description"] = "UUID string formatted as 00000000-0000-0000-0000-000000000000" };
        }
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            return new JsonObject { ["type"] = "STRING", ["description"] = "ISO 8601 date-time string formatted as YYYY-MM-DDTHH:mm:ssZ" };
        }
        // Uri is a class, so without this check it would be described by its public properties.
        if (type == typeof(string) || type == typeof(Uri))
        {
            return new JsonObject { ["type"] = "STRING" };
        }
        // Only these four integer types map to INTEGER. uint, ulong, ushort, sbyte and char are
        // primitive, skip the object branch and end at the STRING fallback.
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
        {
            return new JsonObject { ["type"] = "INTEGER" };
        }
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
        {
            return new JsonObject { ["type"] = "NUMBER" };
        }
        if (type == typeof(bool))
        {
            return new JsonObject { ["type"] = "BOOLEAN" };
        }
        if (type.IsEnum)
        {
            var enumSchema = new JsonObject { ["type"] = "STRING" };
            var enumArray = new JsonArray();
            foreach (var name in Enum.GetNames(type))
            {
                enumArray.Add(name);
            }
            enumSchema["enum"] = enumArray;
            return enumSchema;
        }

        // Handle dictionaries
        if (IsDictionary(type, out Type? keyType, out Type? valueType))
        {
            // Checked before collections because dictionaries also implement IEnumerable<>. A
            // Dictionary<string,int> becomes an array of objects with required Key (STRING) and
            // Value (INTEGER).
            var dictSchema = new JsonObject { ["type"] = "ARRAY" };
            dictSchema["items"] = new JsonObject
            {
                ["type"] = "OBJECT",
                ["properties"] = new JsonObject
                {
                    ["Key"] = BuildSchema(keyType!, visited, excludedProperties),
                    ["Value"] = BuildSchema(valueType!, visited, excludedProperties)
                },
                ["required"] = new JsonArray { "Key", "Value" }
            };
            return dictSchema;
        }

        // Handle collections (excluding strings and dictionaries which are handled above)
        if (IsEnumerable(type, out Type? elementType))
        {
            return new JsonObject
            {
                ["type"] = "ARRAY",
                ["items"] = BuildSchema(elementType!, visited, excludedProperties)
            };
        }

        // Handle object properties
        if (type.IsClass || (type.IsValueType && !type.IsPrimitive))
        {
            // Push to cycle detection stack
            if (!visited.Add(type))
            {
                // Only types on the current recursion path count as visited, so a type reached
                // through two sibling properties is expanded both times. A class with a property
                // of its own type gets STRING for that property.
                return new JsonObject { ["type"] = "STRING" }; // Cyclical reference, fallback
            }

            var properties = new JsonObject();
            var requiredList = new JsonArray();

            var propInfos = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in propInfos)
            {
                if (prop.GetIndexParameters().Length > 0)
                {
                    continue; // Skip indexer properties
                }

                // Skip properties marked with JsonIgnoreAttribute
                var ignoreAttr = prop.GetCustomAttribute<JsonIgnoreAttribute>();
                if (ignoreAttr != null)
                {
                    continue;
                }

                // Determine the serialized JSON name
                var propNameAttr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
                // The JSON name comes only from JsonPropertyNameAttribute; naming policies are not
                // applied. Exclusions match either name, at every nesting level, using the set's
                // own comparer.
                string propName = propNameAttr?.Name ?? prop.Name;

                // Check against excluded properties set
                if (excludedProperties != null)
                {
                    if (excludedProperties.Contains(propName) || excludedProperties.Contains(prop.Name))
                    {
                        continue;
                    }
                }

                var propType = prop.PropertyType;
                var propSchema = BuildSchema(propType, visited, excludedProperties);

                // Skip property entirely if it represents an object schema with no properties
                if (propSchema is JsonObject jsonObj)
                {
                    if (jsonObj["type"]?.ToString() == "OBJECT")
                    {
                        if (!jsonObj.ContainsKey("properties"))
                        {
                            continue;
                        }
                        var propsNode = jsonObj["properties"];
                        if (propsNode != null && propsNode.AsObject().Count == 0)
                        {
                            continue;
                        }
                    }
                }

                properties[propName] = propSchema;
                // Every included property is listed as required, nullable ones too.
                requiredList.Add(propName);
            }

            // Pop from cycle detection stack
            visited.Remove(type);

            // A type with no usable public properties, object itself included, is described as
            // STRING.
            if (properties.Count == 0)
            {
                // No usable properties, fall back to a string schema
                return new JsonObject { ["type"] = "STRING" };
            }

            var schemaObj = new JsonObject
            {
                ["type"] = "OBJECT",
                ["properties"] = properties
            };

            if (requiredList.Count > 0)
            {
                schemaObj["required"] = requiredList;
            }

            return schemaObj;
        }

        // Fallback
        return new JsonObject { ["type"] = "STRING" };
    }

    private static Type UnwrapNullable(Type type)
    {
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    private static bool IsDictionary(Type type, out Type? keyType, out Type? valueType)
    {
        keyType = null;
        valueType = null;

        // The type itself is tested too, because GetInterfaces on an interface type such as
        // IDictionary<K,V> does not return that interface.
        foreach (var interfaceType in type.GetInterfaces().Concat(new[] { type }))
        {
            if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                var args = interfaceType.GetGenericArguments();
                keyType = args[0];
                valueType = args[1];
                return true;
            }
        }

        // Non-generic dictionaries get string keys and object values. Since object has no
        // properties, a Hashtable yields STRING for both Key and Value.
        if (typeof(System.Collections.IDictionary).IsAssignableFrom(type))
        {
            keyType = typeof(string);
            valueType = typeof(object);
            return true;
        }

        return false;
    }

    private static bool IsEnumerable(Type type, out Type? elementType)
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

        // When several IEnumerable<> interfaces exist, the first one found wins, and GetInterfaces
        // returns them in no set order.
        foreach (var interfaceType in new[] { type }.Concat(type.GetInterfaces()))
        {
            if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                elementType = interfaceType.GetGenericArguments()[0];
                return true;
            }
        }

        return false;
    }
}
