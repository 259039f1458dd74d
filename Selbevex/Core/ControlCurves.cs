using System.Globalization;

namespace Selbevex.Core;

/// <summary>How a control's 0..1 position spreads over its range.</summary>
public enum ControlCurve
{
    Linear = 0,
    /// <summary>Equal ratios per equal travel: for frequencies, times and sizes.</summary>
    NaturalLog = 1,
    /// <summary>The square of the travel: fine at the bottom, coarse at the top.</summary>
    Squared = 2,
}

/// <summary>A control's position onto its value and back.</summary>
public static class ControlCurves
{
    public static float Map(float position, float min, float max, ControlCurve curve)
    {
        var p = Math.Clamp(position, 0f, 1f);
        return curve switch
        {
            ControlCurve.NaturalLog when min > 0 && max > min => min * MathF.Pow(max / min, p),
            ControlCurve.Squared => min + (max - min) * p * p,
            _ => min + (max - min) * p,
        };
    }

    public static float Unmap(float value, float min, float max, ControlCurve curve)
    {
        if (!(max > min)) return 0;
        var v = Math.Clamp(value, min, max);
        return curve switch
        {
            ControlCurve.NaturalLog when min > 0 => MathF.Log(v / min) / MathF.Log(max / min),
            ControlCurve.Squared => MathF.Sqrt((v - min) / (max - min)),
            _ => (v - min) / (max - min),
        };
    }
}

/// <summary>The unit a value is shown in.</summary>
public enum ValueUnit
{
    Plain = 0,
    Percent = 1,
    Decibels = 2,
    /// <summary>Decibels below full scale.</summary>
    DecibelsFull = 3,
    Hertz = 4,
    Seconds = 5,
    Milliseconds = 6,
    Semitones = 7,
    Degrees = 8,
    CrossTalkDegrees = 9,
    /// <summary>A plain multiplier.</summary>
    Coefficient = 10,
    Ratio = 11,
}

/// <summary>Values as a person reads them.</summary>
public static class ValueUnits
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// A value in its unit; <paramref name="signed"/> puts a + before a positive value of a signed unit,
    /// and without <paramref name="showUnit"/> only the number is written.
    /// </summary>
    public static string Format(ValueUnit unit, float value, bool signed = true, bool showUnit = true)
    {
        var (number, suffix) = unit switch
        {
            ValueUnit.Percent => (Sign(value, signed) + MathF.Round(value * 100).ToString(Inv), "%"),
            ValueUnit.Decibels or ValueUnit.DecibelsFull => value <= -90
                ? ("-inf", " dB")
                : (Sign(value, signed) + value.ToString("0.#", Inv), " dB"),
            ValueUnit.Hertz => value < 1000
                ? (MathF.Round(value).ToString(Inv), " Hz")
                : ((value / 1000).ToString("0.##", Inv), " kHz"),
            ValueUnit.Seconds => TimeParts(value),
            ValueUnit.Milliseconds => TimeParts(value / 1000f),
            ValueUnit.Semitones => (Sign(value, signed) + value.ToString("0.##", Inv), " st"),
            ValueUnit.Degrees or ValueUnit.CrossTalkDegrees => (Sign(value, signed) + value.ToString("0.#", Inv), "°"),
            ValueUnit.Coefficient or ValueUnit.Ratio => (value.ToString("0.##", Inv), "×"),
            _ => (Plain(value), ""),
        };
        if (!showUnit) return number;
        return unit is ValueUnit.Coefficient or ValueUnit.Ratio ? suffix + number : number + suffix;
    }

    private static (string Number, string Unit) TimeParts(float seconds) => Math.Abs(seconds) >= 1
        ? (seconds.ToString("0.##", Inv), " s")
        : ((seconds * 1000).ToString(Math.Abs(seconds) < 0.01f ? "0.#" : "0", Inv), " ms");

    public static string Plain(float value) => value.ToString("0.##", Inv);

    public static string Percent(float fraction, bool signed = true) => Format(ValueUnit.Percent, fraction, signed);

    public static string Db(float db, bool signed = true) => Format(ValueUnit.Decibels, db, signed);

    public static string Hz(float hz) => Format(ValueUnit.Hertz, hz);

    public static string Time(float seconds) => Format(ValueUnit.Seconds, seconds);

    /// <summary>A MIDI note's name, middle C (60) being C4.</summary>
    public static string NoteName(int midi) => Names[((midi % 12) + 12) % 12] + ((int)Math.Floor(midi / 12.0) - 1).ToString(Inv);

    private static string Sign(float value, bool signed) => signed && value > 0 ? "+" : "";
}
