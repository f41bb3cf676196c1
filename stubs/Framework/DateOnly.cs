// Stand-in for System.DateOnly and TimeOnly (.NET 6+), as far as the code uses them: a calendar day
// kept as a day number, written and read as yyyy-MM-dd, also in JSON.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    private readonly int dayNumber;

    private DateOnly(int dayNumber) => this.dayNumber = dayNumber;

    public DateOnly(int year, int month, int day) => dayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => new((int)(DateTime.MaxValue.Ticks / TimeSpan.TicksPerDay));
    public int DayNumber => dayNumber;
    public int Year => ToDateTime(TimeOnly.MinValue).Year;
    public int Month => ToDateTime(TimeOnly.MinValue).Month;
    public int Day => ToDateTime(TimeOnly.MinValue).Day;

    public static DateOnly FromDateTime(DateTime value) => new((int)(value.Ticks / TimeSpan.TicksPerDay));
    public DateTime ToDateTime(TimeOnly time) => ToDateTime(time, DateTimeKind.Unspecified);
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => new(dayNumber * TimeSpan.TicksPerDay + time.Ticks, kind);
    /// <summary>
    /// No range check here, unlike .NET's DateOnly.AddDays, which throws
    /// ArgumentOutOfRangeException when the result falls outside MinValue to MaxValue.
    /// </summary>
    public DateOnly AddDays(int days) => new(dayNumber + days);
    public DateOnly AddMonths(int months) => FromDateTime(ToDateTime(TimeOnly.MinValue).AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(ToDateTime(TimeOnly.MinValue).AddYears(years));

    public static bool TryParseExact(string? text, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        bool parsed = DateTime.TryParseExact(text, format, provider, style, out var value);
        result = parsed ? FromDateTime(value) : default;
        return parsed;
    }

    public string ToString(string? format, IFormatProvider? provider = null) => ToDateTime(TimeOnly.MinValue).ToString(format, provider);
    /// <summary>
    /// Always yyyy-MM-dd in the invariant culture, unlike .NET's DateOnly, whose ToString() uses
    /// the current culture's short date.
    /// </summary>
    public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public bool Equals(DateOnly other) => dayNumber == other.dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => dayNumber;
    public int CompareTo(DateOnly other) => dayNumber.CompareTo(other.dayNumber);
    public static bool operator ==(DateOnly a, DateOnly b) => a.dayNumber == b.dayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a.dayNumber != b.dayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a.dayNumber < b.dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.dayNumber > b.dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.dayNumber <= b.dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.dayNumber >= b.dayNumber;
}

public readonly struct TimeOnly
{
    /// <summary>
    /// Any tick count is taken here, while .NET's TimeOnly throws for ticks outside a single day.
    /// </summary>
    public TimeOnly(long ticks) => Ticks = ticks;
    public long Ticks { get; }
    public static TimeOnly MinValue => new(0);
}

internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateOnly.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : throw new JsonException("Expected a date as yyyy-MM-dd.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}
