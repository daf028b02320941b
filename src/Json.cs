using System.Text.Json;

namespace BrineRo;

/// <summary>JSON for the language files and the co-op snapshot. Public fields are included.</summary>
internal static class Json
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>The value, or null (default) when the text is not valid JSON for it.</summary>
    public static T Read<T>(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(text, Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
}
