/*
 * Stores a MAUI Color in JSON as a hex string. Write emits the ARGB hex form with alpha included,
 * and Read parses it back with Color.FromArgb, turning an empty string into Transparent.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Graphics;

namespace JalveDex.Services;

public class ColorJsonConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var hex = reader.GetString();
        return string.IsNullOrEmpty(hex) ? Colors.Transparent : Color.FromArgb(hex);
    }

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToArgbHex(true));
    }
}
