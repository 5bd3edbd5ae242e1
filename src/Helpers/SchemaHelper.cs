using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Galvaza.Shared.AI.Helpers;

/// <summary>
/// Dynamically generates JSON schemas from C# classes.
/// </summary>
public static class SchemaHelper
{
    /// <summary>
    /// Generates a dynamic JSON schema node based on the properties of a generic object type.
    /// </summary>
    public static System.Text.Json.Nodes.JsonNode GetSchemaFor<T>()
    {
        Type type = typeof(T);
        // A public static GetSchema method on the type overrides reflection, returning either a
        // JsonNode or a JSON string.
        MethodInfo? getSchemaMethod = type.GetMethod("GetSchema", BindingFlags.Public | BindingFlags.Static);

        if (getSchemaMethod != null)
        {
            object? result = getSchemaMethod.Invoke(null, null);
            if (result is System.Text.Json.Nodes.JsonNode node)
            {
                return node;
            }
            // A null, blank or non-JSON-node result falls through to the reflected schema; an
            // invalid string makes JsonNode.Parse throw.
            if (result is string schemaStr && !string.IsNullOrWhiteSpace(schemaStr))
            {
                System.Text.Json.Nodes.JsonNode? parsed = System.Text.Json.Nodes.JsonNode.Parse(schemaStr);
                if (parsed != null)
                {
                    return parsed;
                }
            }
        }

        System.Text.Json.Nodes.JsonObject schema = new();
        System.Text.Json.Nodes.JsonObject properties = new();
        System.Text.Json.Nodes.JsonArray required = new();

        // Only public instance properties are listed, and nested types are not expanded: they get
        // a bare "object" or "array" type with no item or property schema.
        PropertyInfo[] props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (PropertyInfo prop in props)
        {
            string propName = prop.Name;
            System.Text.Json.Serialization.JsonPropertyNameAttribute? jsonPropAttr =
                prop.GetCustomAttributes(typeof(System.Text.Json.Serialization.JsonPropertyNameAttribute), true).FirstOrDefault()
                as System.Text.Json.Serialization.JsonPropertyNameAttribute;

            if (jsonPropAttr != null)
            {
                // The JSON name attribute wins, so the schema matches the serialized property
                // names.
                propName = jsonPropAttr.Name;
            }

            // Nullable value types map like their underlying type, so int? becomes "integer".
            Type propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // The string case must stay before the IEnumerable case, since string implements
            // IEnumerable and would otherwise become "array".
            string jsonType = propType switch
            {
                Type t when t == typeof(string) => "string",
                Type t when t == typeof(int) || t == typeof(long) || t == typeof(short) => "integer",
                Type t when t == typeof(double) || t == typeof(float) || t == typeof(decimal) => "number",
                Type t when t == typeof(bool) => "boolean",
                // Dictionaries serialize as JSON objects, so they must not fall to the "array" case.
                Type t when typeof(System.Collections.IDictionary).IsAssignableFrom(t)
                    || (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(IDictionary<,>) || t.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>))) => "object",
                Type t when typeof(System.Collections.IEnumerable).IsAssignableFrom(t) => "array", // Handles arrays and lists
                _ => "object"
            };

            properties[propName] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = jsonType
            };

            // Every property is marked required, including nullable ones.
            required.Add(propName);
        }

        schema["type"] = "object";
        schema["properties"] = properties;
        schema["required"] = required;

        return schema;
    }
}
