using System.Text.Json;

namespace MitaFen.Extensions;

/// <summary>
/// The JSON Schema subset used for action and host-command arguments. A schema node has a "type"
/// of object, string, number, integer or boolean. Objects take properties, required,
/// additionalProperties (default true) and requiredAll (every listed property is required);
/// strings take minLength, maxLength and enum; numbers and integers take inclusive minimum and
/// maximum. Any other keyword is an annotation, as in JSON Schema, and a node whose type is not one
/// of these constrains nothing.
/// </summary>
public static class ExtensionArgumentSchema
{
    private static readonly string[] Types = ["object", "string", "number", "integer", "boolean"];

    public static void ValidateDefinition(JsonElement schema) => Definition(schema, "");

    /// <summary>
    /// Throws InvalidDataException naming the JSON path of the first value that does not match.
    /// </summary>
    public static void Validate(JsonElement schema, JsonElement value)
    {
        // The definition is checked before the value, so Check can call GetInt32, GetDouble and
        // EnumerateArray on keywords without checking their kinds again.
        Definition(schema, "");
        Check(schema, value, "");
    }

    private static void Definition(JsonElement schema, string path)
    {
        if (schema.ValueKind != JsonValueKind.Object) throw InvalidSchema(path);
        // A missing or non-string "type" becomes "", which is not in Types, so such a node passes
        // with no keyword checks. Only the object test above still applies.
        var type = schema.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
        if (!Types.Contains(type)) return;
        string[] allowed = type switch
        {
            "object" => ["properties", "required", "additionalProperties", "requiredAll"],
            "string" => ["minLength", "maxLength", "enum"],
            "boolean" => [],
            _ => ["minimum", "maximum"]
        };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var keyword in schema.EnumerateObject())
        {
            // A repeated keyword is rejected so that a keyword cannot be read two different ways.
            if (!seen.Add(keyword.Name)) throw InvalidSchema(path + "/" + keyword.Name);
            var value = keyword.Value;
            var at = path + "/" + keyword.Name;
            // The arm order matters. "type", "title" and "description" are checked for every type
            // first. After that, any keyword not allowed for this type passes as an annotation, so
            // "minimum" on a string schema is ignored.
            bool valid = keyword.Name switch
            {
                "type" => true,
                "title" or "description" => value.ValueKind == JsonValueKind.String,
                _ when !allowed.Contains(keyword.Name) => true,
                "properties" => value.ValueKind == JsonValueKind.Object,
                "required" => value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String)
                    && value.EnumerateArray().Select(v => v.GetString()).Distinct().Count() == value.GetArrayLength(),
                "additionalProperties" or "requiredAll" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "minLength" or "maxLength" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var length) && length >= 0,
                "enum" => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0 && value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String)
                    && value.EnumerateArray().Select(v => v.GetString()).Distinct().Count() == value.GetArrayLength(),
                "minimum" or "maximum" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var bound) && double.IsFinite(bound),
                _ => false
            };
            if (!valid) throw InvalidSchema(at);
        }
        // GetInt32 is safe here because the loop has already checked both values. minLength 5 with
        // maxLength 3 is reported at /minLength.
        if (type == "string" && schema.TryGetProperty("minLength", out var min) && schema.TryGetProperty("maxLength", out var max) && min.GetInt32() > max.GetInt32())
            throw InvalidSchema(path + "/minLength");
        if (type is "number" or "integer" && schema.TryGetProperty("minimum", out var minimum) && schema.TryGetProperty("maximum", out var maximum) && minimum.GetDouble() > maximum.GetDouble())
            throw InvalidSchema(path + "/minimum");
        if (type != "object") return;
        // A default JsonElement has ValueKind Undefined, so the test below skips an absent
        // "properties".
        var properties = schema.TryGetProperty("properties", out var p) ? p : default;
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (properties.ValueKind == JsonValueKind.Object)
            foreach (var property in properties.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw InvalidSchema(path + "/properties/" + property.Name);
                Definition(property.Value, path + "/properties/" + property.Name);
            }
        // Every required name must be a declared property.
        if (schema.TryGetProperty("required", out var required) && required.EnumerateArray().Any(r => !names.Contains(r.GetString()!)))
            throw InvalidSchema(path + "/required");
    }

    private static void Check(JsonElement schema, JsonElement value, string path)
    {
        var type = schema.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
        if (!Types.Contains(type)) return;
        switch (type)
        {
            case "object":
                if (value.ValueKind != JsonValueKind.Object) throw Invalid(path);
                var properties = schema.TryGetProperty("properties", out var p) ? p : default;
                // An absent additionalProperties counts as true.
                var additional = !schema.TryGetProperty("additionalProperties", out var a) || a.ValueKind == JsonValueKind.True;
                var present = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    // A value object that repeats a member name is rejected at that member's path.
                    if (!present.Add(property.Name)) throw Invalid(path + "/" + property.Name);
                    if (properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(property.Name, out var child))
                        Check(child, property.Value, path + "/" + property.Name);
                    else if (!additional) throw Invalid(path + "/" + property.Name);
                }
                // When requiredAll is true, every declared property is needed and "required" is
                // ignored. With properties {a, b}, required [a] and requiredAll true, both a and b
                // must be present.
                IEnumerable<string> required = schema.TryGetProperty("requiredAll", out var all) && all.ValueKind == JsonValueKind.True
                    ? properties.ValueKind == JsonValueKind.Object ? properties.EnumerateObject().Select(v => v.Name) : []
                    : schema.TryGetProperty("required", out var r) ? r.EnumerateArray().Select(v => v.GetString()!) : [];
                foreach (var name in required)
                    if (!present.Contains(name)) throw Invalid(path + "/" + name);
                break;
            case "string":
                if (value.ValueKind != JsonValueKind.String) throw Invalid(path);
                var text = value.GetString()!;
                // Length counts UTF-16 code units, so one emoji outside the BMP counts as 2. Enum
                // matching is exact and case-sensitive.
                if (schema.TryGetProperty("minLength", out var min) && text.Length < min.GetInt32() ||
                    schema.TryGetProperty("maxLength", out var max) && text.Length > max.GetInt32() ||
                    schema.TryGetProperty("enum", out var choices) && !choices.EnumerateArray().Any(c => c.GetString() == text))
                    throw Invalid(path);
                break;
            case "boolean":
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid(path);
                break;
            default:
                // number and integer; an integer must have no fractional part, so 2.0 passes and 2.5
                // does not.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) ||
                    type == "integer" && number != Math.Truncate(number) ||
                    schema.TryGetProperty("minimum", out var minimum) && number < minimum.GetDouble() ||
                    schema.TryGetProperty("maximum", out var maximum) && number > maximum.GetDouble())
                    throw Invalid(path);
                break;
        }
    }

    /// <summary>
    /// An empty path stands for the root and is reported as "/".
    /// </summary>
    private static InvalidDataException Invalid(string path) => new("invalid_arguments: " + (path.Length == 0 ? "/" : path));

    private static InvalidDataException InvalidSchema(string path) => new("invalid_parameter_schema: " + (path.Length == 0 ? "/" : path));
}
