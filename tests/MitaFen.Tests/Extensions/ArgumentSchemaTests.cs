using System.Text.Json;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class ArgumentSchemaTests
{
    /// <summary>
    /// One property for each keyword the subset supports. Every bound is inclusive, as the 6, 0.45
    /// and "abcd" row shows.
    /// </summary>
    private const string Schema = """
        {"type":"object","additionalProperties":false,"required":["mode"],"properties":{
          "mode":{"type":"string","enum":["fast","slow"]},
          "count":{"type":"integer","minimum":1,"maximum":6},
          "scale":{"type":"number","minimum":0.45,"maximum":2},
          "name":{"type":"string","minLength":1,"maxLength":4},
          "on":{"type":"boolean"}}}
        """;

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Theory]
    [InlineData("""{"mode":"fast"}""", true)]
    [InlineData("""{"mode":"slow","count":6,"scale":0.45,"name":"abcd","on":false}""", true)]
    [InlineData("""{"mode":"fast","count":2.0}""", true)]
    [InlineData("""{}""", false)]
    [InlineData("""[]""", false)]
    [InlineData("""{"mode":"medium"}""", false)]
    [InlineData("""{"mode":"fast","count":2.5}""", false)]
    [InlineData("""{"mode":"fast","count":7}""", false)]
    [InlineData("""{"mode":"fast","scale":0.4}""", false)]
    [InlineData("""{"mode":"fast","name":""}""", false)]
    [InlineData("""{"mode":"fast","name":"abcde"}""", false)]
    [InlineData("""{"mode":"fast","on":"true"}""", false)]
    [InlineData("""{"mode":"fast","other":1}""", false)]
    [InlineData("""{"mode":"fast","mode":"slow"}""", false)]
    public void Validate_AcceptsOnlyMatchingArguments(string value, bool valid)
    {
        // 2.0 counts as an integer but 2.5 does not. A repeated key is refused here as invalid
        // data, not as a JSON reader error.
        var error = Record.Exception(() => ExtensionArgumentSchema.Validate(Json(Schema), Json(value)));

        if (valid) Assert.Null(error);
        else Assert.IsType<InvalidDataException>(error);
    }

    [Fact]
    public void Validate_RequiredAllNeedsEveryPropertyAndAdditionalPropertiesDefaultToAllowed()
    {
        // With requiredAll, every listed property must be present. Leaving out
        // additionalProperties lets the extra "c" through.
        var schema = Json("""{"type":"object","requiredAll":true,"properties":{"a":{"type":"boolean"},"b":{"type":"boolean"}}}""");

        ExtensionArgumentSchema.Validate(schema, Json("""{"a":true,"b":false,"c":"free"}"""));
        Assert.Throws<InvalidDataException>(() => ExtensionArgumentSchema.Validate(schema, Json("""{"a":true}""")));
    }

    [Theory]
    [InlineData("""[]""")]
    [InlineData("""{"type":"object","required":["a"],"properties":{}}""")]
    [InlineData("""{"type":"object","properties":{"a":{"type":"integer","minimum":3,"maximum":2}}}""")]
    [InlineData("""{"type":"string","minLength":-1}""")]
    [InlineData("""{"type":"string","enum":[]}""")]
    [InlineData("""{"type":"object","additionalProperties":{}}""")]
    public void ValidateDefinition_RefusesSchemasOutsideTheSubset(string schema)
    {
        // Refused definitions: a required name missing from properties, a minimum above the
        // maximum, a negative length, an empty enum, and additionalProperties given as anything
        // but a boolean.
        Assert.Throws<InvalidDataException>(() => ExtensionArgumentSchema.ValidateDefinition(Json(schema)));
    }
}
