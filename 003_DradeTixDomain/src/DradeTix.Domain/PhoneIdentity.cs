/*
 * Normalizes phone input with the PhoneNumbers library. Canonical parses and validates a number
 * into E.164, or returns null. Key builds on Canonical and falls back to a prefixed digit string,
 * so input that cannot be parsed still gives a comparable key. LocalInput turns an international
 * entry back into the national number for the selected region. Countries gives a picker list of
 * supported regions with their dial codes, headed by a not-selected entry.
 */
using PhoneNumbers;

namespace DradeTix.Domain;

public static class PhoneIdentity
{
    private static readonly PhoneNumberUtil Parser = PhoneNumberUtil.GetInstance();

    public static IReadOnlyList<DialCountry> Countries { get; } =
        new[] { new DialCountry(null, "Country not selected") }
            .Concat(Parser.GetSupportedRegions()
                .Select(region =>
                {
                    string name;
                    // RegionInfo throws for region codes .NET does not recognise, and the bare
                    // code is then used as the name.
                    try { name = new System.Globalization.RegionInfo(region).EnglishName; }
                    catch (ArgumentException) { name = region; }
                    return new DialCountry(region, $"{name} (+{Parser.GetCountryCodeForRegion(region)})");
                })
                .OrderBy(country => country.Label, StringComparer.Ordinal))
            .ToArray();

    public static string? Canonical(string? raw, string? selectedRegion = null)
    {
        // Letters and other symbols are rejected before parsing, so "call 555" returns null.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 100 || raw.Any(c => !char.IsAsciiDigit(c) && !char.IsWhiteSpace(c) && !"+()-./".Contains(c)))
            return null;
        var s = raw.Trim();
        // A leading international "00" becomes "+", so "0044 20" is parsed as "+44 20".
        if (s.StartsWith("00", StringComparison.Ordinal)) s = "+" + s[2..];
        var region = string.IsNullOrWhiteSpace(selectedRegion) ? null : selectedRegion.ToUpperInvariant();
        // Without a "+", only a supported selected region can say how to read a national number.
        if (!s.StartsWith('+') && (region is null || !Parser.GetSupportedRegions().Contains(region))) return null;
        try
        {
            var n = Parser.Parse(s, region);
            return Parser.IsValidNumber(n) ? Parser.Format(n, PhoneNumberFormat.E164) : null;
        }
        catch (NumberParseException) { return null; }
    }

    public static string Key(string? raw, string? selectedRegion = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var canonical = Canonical(raw, selectedRegion);
        if (canonical is not null) return canonical;

        // Fallback key keeps only the digits, and the prefix records whether the input looked
        // international.
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return "";
        var prefix = raw.TrimStart().StartsWith('+') || raw.TrimStart().StartsWith("00", StringComparison.Ordinal)
            ? "unparsed-international:"
            : "unparsed-national:";
        return prefix + digits;
    }

    public static string LocalInput(string raw, string? selectedRegion)
    {
        if (string.IsNullOrWhiteSpace(selectedRegion)) return raw;
        var e164 = Canonical(raw, selectedRegion);
        // Only input typed in international form is rewritten; national entries and invalid
        // numbers come back unchanged.
        if (e164 is null || (!raw.TrimStart().StartsWith('+') && !raw.TrimStart().StartsWith("00", StringComparison.Ordinal))) return raw;
        var n = Parser.Parse(e164, null);
        if (n.CountryCode != Parser.GetCountryCodeForRegion(selectedRegion)) return raw;
        return Parser.GetNationalSignificantNumber(n);
    }
}

public sealed record DialCountry(string? Region, string Label)
{
    /// <summary>
    /// An em dash stands in when no country is selected.
    /// </summary>
    public string Prefix => Region is null ? "—" : $"+{PhoneNumberUtil.GetInstance().GetCountryCodeForRegion(Region)}";
    public override string ToString() => Label;
}
