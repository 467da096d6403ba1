using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lumagate.StringHelpers;

/// <summary>
/// Small helpers on strings, sequences and dates.
/// </summary>
public static class StringHelperExtensions
{
    /// <summary>
    /// Cycles are skipped, so any object graph can be written to a log line.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultJsonSerializerOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Splits a sequence, in order, into sets of at most <paramref name="size"/> items.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> SplitIntoSets<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

    /// <summary>
    /// Serializes the runtime type with System.Text.Json. An object that cannot be serialized
    /// gives its ToString() instead, so a log line never throws.
    /// </summary>
    public static string ToSystemJson(this object value, JsonSerializerOptions? options = null)
    {
        if (value == null)
        {
            return "null";
        }

        try
        {
            return JsonSerializer.Serialize(value, value.GetType(), options ?? DefaultJsonSerializerOptions);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or JsonException)
        {
            return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Parses JSON (property names in any case); null or invalid text gives default.
    /// </summary>
    public static T? SafeDeserialize<T>(this string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, DeserializeOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>
    /// True when the whole text is one mail address.
    /// </summary>
    public static bool IsValidEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var trimmed = email.Trim();
        return MailAddress.TryCreate(trimmed, out var address) && address.Address == trimmed;
    }

    /// <summary>
    /// Writes a North American number as "(555) 555-0100", with "+1 " before it when the
    /// country code was given; any other number is returned unchanged.
    /// </summary>
    public static string FormatPhoneNumber(this string phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return phoneNumber;
        }

        var digits = new string(phoneNumber.Where(char.IsAsciiDigit).ToArray());
        return digits.Length switch
        {
            10 => $"({digits[..3]}) {digits[3..6]}-{digits[6..]}",
            11 when digits[0] == '1' => $"+1 ({digits[1..4]}) {digits[4..7]}-{digits[7..]}",
            _ => phoneNumber
        };
    }

    /// <summary>
    /// Shifts a point in time into the given time zone (Windows or IANA id).
    /// </summary>
    public static DateTimeOffset GetDateTimeOffsetForTimeZoneId(this DateTimeOffset value, string timeZoneId) =>
        TimeZoneInfo.ConvertTime(value, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
}
