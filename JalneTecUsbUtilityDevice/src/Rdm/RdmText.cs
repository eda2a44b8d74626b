/*
 * Turns RDM library enum values and raw sensor and status data into English display text. The
 * public methods map known enum values to fixed phrases and fall back to Words, which splits a
 * PascalCase identifier at each capital letter into space-separated words. Quantity scales a
 * sensor reading by its prefix and appends symbols looked up in PrefixSymbol and UnitSymbol.
 * StatusText fills a description's placeholders with its two data words. Everything is static; the
 * only shared state is the read-only acronym set, and numbers are formatted in the current
 * culture.
 */
using System.Globalization;

using Haukcode.Rdm.Packets.Management;
using Haukcode.Rdm.Packets.Product;
using Haukcode.Rdm.Packets.Sensors;
using Haukcode.Rdm.Packets.Status;

namespace JalneTec.UsbUtility.Device.Rdm;

/// <summary>
/// English strings for the <c>Haukcode.Rdm</c> enumerations, which only ship as
/// PascalCase identifiers.
/// </summary>
public static class RdmText
{
    /// <summary>
    /// Words looks up each split word here ignoring case, so "Dmx" or "Led" coming out of an
    /// identifier is shown as "DMX" or "LED". Because Words splits before every capital, an
    /// all-capitals run arrives as single letters and matches none of these entries.
    /// </summary>
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "led", "cs", "dc", "ac", "ip", "rgb", "av", "ups", "dmx", "pid"
    };

    /// <summary>
    /// Renders a sensor value with its scale and SI units, honouring <paramref name="prefix"/>:
    /// '<c>19°C</c>' rather than <c>19</c>. Deci, centi, deca and hecto are folded into the
    /// number rather than shown as a prefix.
    /// </summary>
    public static string Quantity(short value, SensorDefinition.SensorPrefix prefix, SensorDefinition.SensorUnit unit, bool includeUnit = true)
    {
        // The current culture supplies the group and decimal separators, and every "N" format
        // inserts group separators, so 1234 reads "1,234" under en-US.
        var culture = CultureInfo.CurrentCulture;
        // For example, 215 with PrefixDeci becomes 21.5 and is formatted "N1" as "21.5", with no
        // prefix symbol. Deca and hecto multiply in int arithmetic, so even 32767 × 100 fits
        // without overflow. Kilo and the other prefixes leave the number as it is and add their
        // symbol.
        var (number, prefixSymbol) = prefix switch
        {
            SensorDefinition.SensorPrefix.PrefixDeci  => ((value / 10d).ToString("N1", culture), ""),
            SensorDefinition.SensorPrefix.PrefixCenti => ((value / 100d).ToString("N2", culture), ""),
            SensorDefinition.SensorPrefix.PrefixDeca  => ((value * 10).ToString("N0", culture), ""),
            SensorDefinition.SensorPrefix.PrefixHecto => ((value * 100).ToString("N0", culture), ""),
            _                                => (value.ToString("N0", culture), PrefixSymbol(prefix)),
        };
        // The suffix is empty when neither the prefix nor the unit has a symbol; in that case, or
        // when includeUnit is false, the bare number is returned.
        var suffix = prefixSymbol + UnitSymbol(unit);
        // Percent reads '50%', not '50 %'.
        return includeUnit && suffix.Length > 0 ? number + (unit == SensorDefinition.SensorUnit.UnitPercent ? "" : " ") + suffix : number;
    }

    /// <summary>
    /// Words turns an identifier such as "AbcDef" into "Abc def": the first word keeps its capital
    /// and the later ones are lowercased.
    /// </summary>
    public static string Category(ProductCategories category)
        => category == ProductCategories.NotDeclared ? "Not declared" : Words(category.ToString());

    /// <summary>
    /// Each fixed phrase is a lowercase clause. The fallback lowercases the entire result of Words,
    /// so acronyms that Words upper-cased end up lowercase here.
    /// </summary>
    public static string Nack(NackReason reason) => reason switch
    {
        NackReason.UnknownPid                     => "it does not have that setting",
        NackReason.FormatError                    => "it did not understand the request",
        NackReason.HardwareFault                  => "a hardware fault",
        NackReason.WriteProtect                   => "the setting is locked",
        NackReason.UnsupportedCommandClass        => "that setting cannot be changed",
        NackReason.DataOutOfRange                 => "the value is out of range",
        NackReason.BufferFull                     => "it is busy",
        _                                         => Words(reason.ToString()).ToLowerInvariant(),
    };

    /// <summary>The category label, for the status badge ('<c>Advisory cleared</c>').</summary>
    public static string StatusType(StatusTypes type) => type switch
    {
        StatusTypes.StStatusError         => "Error",
        StatusTypes.StStatusWarning       => "Warning",
        StatusTypes.StStatusAdvisory      => "Advisory",
        StatusTypes.StStatusErrorCleared  => "Error cleared",
        StatusTypes.StStatusWarningCleared => "Warning cleared",
        StatusTypes.StStatusAdvisoryCleared => "Advisory cleared",
        _                                 => Words(type.ToString()),
    };

    /// <summary>
    /// Fills a status's <c>%d</c> placeholders with its data words. Without this the
    /// text reads '<c>Unit type is %d</c>'. With no description, the id and data are shown.
    /// </summary>
    public static string StatusText(ushort id, short data1, short data2, string description)
    {
        // A description made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(description))
        {
            // For example, id 0x12 with data 3 and -1 gives "Status 0x0012 (data 3, -1)".
            return $"Status 0x{id:X4} (data {data1}, {data2})";
        }
        var data = new[] { data1, data2 };
        // Index of the data word that fills the next placeholder. Only two words exist, so a third
        // "%d" is copied through literally.
        var next = 0;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < description.Length; i++)
        {
            // A placeholder is exactly '%' followed by 'd'. A trailing '%' or a sequence such as
            // "%x" is copied as it stands. For example, "Unit type is %d" with data1 = 7 gives
            // "Unit type is 7".
            if (description[i] == '%' && i + 1 < description.Length && description[i + 1] == 'd' && next < data.Length)
            {
                sb.Append(data[next++].ToString(CultureInfo.CurrentCulture));
                // Skips the 'd' so it is not copied after the number.
                i++;
            }
            else
            {
                sb.Append(description[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits before each capital letter. For example, "UnsupportedCommandClass" becomes
    /// "Unsupported", "Command", "Class", which are then joined as "Unsupported command class". An
    /// empty string yields no parts and so returns "".
    /// </summary>
    private static string Words(string pascal)
    {
        var parts = new List<string>();
        var start = 0;
        // Starting at 1 means a leading capital does not produce an empty first part. Running up
        // to i == Length flushes the final word, which has no capital after it.
        for (var i = 1; i <= pascal.Length; i++)
        {
            if (i == pascal.Length || char.IsUpper(pascal[i]))
            {
                parts.Add(pascal[start..i]);
                start = i;
            }
        }
        // Acronyms are upper-cased wherever they fall. Otherwise only the first word keeps its
        // original case.
        return string.Join(' ', parts.Select((word, index) =>
            Acronyms.Contains(word) ? word.ToUpperInvariant()
            : index == 0 ? word : word.ToLowerInvariant()));
    }

    /// <summary>
    /// Any prefix not listed here, including the no-prefix value, maps to "", so the number is
    /// shown unscaled with no symbol.
    /// </summary>
    private static string PrefixSymbol(SensorDefinition.SensorPrefix prefix) => prefix switch
    {
        SensorDefinition.SensorPrefix.PrefixDeci  => "d",
        SensorDefinition.SensorPrefix.PrefixCenti => "c",
        SensorDefinition.SensorPrefix.PrefixMilli => "m",
        SensorDefinition.SensorPrefix.PrefixMicro => "µ",
        SensorDefinition.SensorPrefix.PrefixNano  => "n",
        SensorDefinition.SensorPrefix.PrefixPico  => "p",
        SensorDefinition.SensorPrefix.PrefixFemto => "f",
        SensorDefinition.SensorPrefix.PrefixAtto  => "a",
        SensorDefinition.SensorPrefix.PrefixZepto => "z",
        SensorDefinition.SensorPrefix.PrefixYocto => "y",
        SensorDefinition.SensorPrefix.PrefixDeca  => "da",
        SensorDefinition.SensorPrefix.PrefixHecto => "h",
        SensorDefinition.SensorPrefix.PrefixKilo  => "k",
        SensorDefinition.SensorPrefix.PrefixMega  => "M",
        SensorDefinition.SensorPrefix.PrefixGiga  => "G",
        SensorDefinition.SensorPrefix.PrefixTera  => "T",
        SensorDefinition.SensorPrefix.PrefixPeta  => "P",
        SensorDefinition.SensorPrefix.PrefixExa   => "E",
        SensorDefinition.SensorPrefix.PrefixZetta => "Z",
        SensorDefinition.SensorPrefix.PrefixYotta => "Y",
        _ => "",
    };

    /// <summary>
    /// An unlisted unit maps to "". When the prefix symbol is also empty, Quantity returns the
    /// number alone.
    /// </summary>
    private static string UnitSymbol(SensorDefinition.SensorUnit unit) => unit switch
    {
        SensorDefinition.SensorUnit.UnitCentigrade                          => "°C",
        SensorDefinition.SensorUnit.UnitVoltsDirectCurrent                  => "V DC",
        SensorDefinition.SensorUnit.UnitVoltsAlternatingCurrentPeak         => "V AC peak",
        SensorDefinition.SensorUnit.UnitVoltsAlternatingCurrentRootMeanSquare => "V AC",
        SensorDefinition.SensorUnit.UnitAmpsDirectCurrent                   => "A DC",
        SensorDefinition.SensorUnit.UnitAmpsAlternatingCurrentPeak          => "A AC peak",
        SensorDefinition.SensorUnit.UnitAmpsAlternatingCurrentRootMeanSquare => "A AC",
        SensorDefinition.SensorUnit.UnitHertz                               => "Hz",
        SensorDefinition.SensorUnit.UnitOhm                                 => "Ω",
        SensorDefinition.SensorUnit.UnitWatt                                => "W",
        SensorDefinition.SensorUnit.UnitKiloGram                            => "kg",
        SensorDefinition.SensorUnit.UnitMeter                               => "m",
        SensorDefinition.SensorUnit.UnitMeterSquared                        => "m²",
        SensorDefinition.SensorUnit.UnitMeterCubed                          => "m³",
        SensorDefinition.SensorUnit.UnitKilogramsPerMeterCubed             => "kg/m³",
        SensorDefinition.SensorUnit.UnitMetersPerSecond                     => "m/s",
        SensorDefinition.SensorUnit.UnitMetersPerSecondSquared              => "m/s²",
        SensorDefinition.SensorUnit.UnitNewton                              => "N",
        SensorDefinition.SensorUnit.UnitJoule                               => "J",
        SensorDefinition.SensorUnit.UnitPascal                              => "Pa",
        SensorDefinition.SensorUnit.UnitSecond                              => "s",
        SensorDefinition.SensorUnit.UnitDegree                              => "°",
        SensorDefinition.SensorUnit.UnitSteradian                           => "sr",
        SensorDefinition.SensorUnit.UnitCandela                             => "cd",
        SensorDefinition.SensorUnit.UnitLumen                               => "lm",
        SensorDefinition.SensorUnit.UnitLux                                 => "lx",
        SensorDefinition.SensorUnit.UnitIre                                 => "IRE",
        SensorDefinition.SensorUnit.UnitByte                                => "B",
        SensorDefinition.SensorUnit.UnitDb                                  => "dB",
        SensorDefinition.SensorUnit.UnitdBV                                 => "dBV",
        SensorDefinition.SensorUnit.UnitdBW                                 => "dBW",
        SensorDefinition.SensorUnit.UnitdBm                                 => "dBm",
        SensorDefinition.SensorUnit.UnitPercent                             => "%",
        SensorDefinition.SensorUnit.UnitMolesPerMeterCubed                  => "mol/m³",
        SensorDefinition.SensorUnit.UnitRPM                                 => "rpm",
        SensorDefinition.SensorUnit.UnitBytesPerSecond                      => "B/s",
        _ => "",
    };
}
