/*
 * Identifies one caption paragraph: a uint32 written as 6 characters of base 64 (the 4 bytes
 * without the "==" padding) in the id attribute of its <p>. Clients create ids too, so both the
 * standard and the URL-safe alphabet are read. It travels as that string: the TypeConverter serves
 * MVC binding and Newtonsoft, the JsonConverter serves System.Text.Json.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obratia.Stanza.Ttml;

[TypeConverter(typeof(ParagraphIdTypeConverter))]
[JsonConverter(typeof(ParagraphIdJsonConverter))]
public readonly record struct ParagraphId
{
    private readonly uint _value;

    private ParagraphId(uint value)
    {
        _value = value;
    }

    public static ParagraphId New() => new(BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4)));

    public static bool TryParse(string? s, out ParagraphId id)
    {
        id = default;
        if (s is null || s.Length != 6)
            return false;
        Span<byte> bytes = stackalloc byte[4];
        if (!Convert.TryFromBase64String(s.Replace('-', '+').Replace('_', '/') + "==", bytes, out var written) || written != 4)
            return false;
        id = new ParagraphId(BinaryPrimitives.ReadUInt32BigEndian(bytes));
        return true;
    }

    public static ParagraphId Parse(string s) =>
        TryParse(s, out var id) ? id : throw new FormatException($"'{s}' is not a paragraph id.");

    public static explicit operator ParagraphId(string s) => Parse(s);

    /// <summary>
    /// Folds the 16 bytes of a GUID id (the ids before 2022) into one uint32.
    /// </summary>
    public static implicit operator ParagraphId(Guid guid)
    {
        var bytes = guid.ToByteArray();
        uint value = 0;
        for (var i = 0; i < 16; i += 4)
            value ^= BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(i));
        return new ParagraphId(value);
    }

    public override string ToString()
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, _value);
        return Convert.ToBase64String(bytes)[..6];
    }
}

public class ParagraphIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string s ? ParagraphId.Parse(s) : base.ConvertFrom(context, culture, value);
}

public class ParagraphIdJsonConverter : JsonConverter<ParagraphId>
{
    public override ParagraphId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ParagraphId.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, ParagraphId value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
