/*
 * Checks how PhoneIdentity handles Italian numbers: canonical form with a region hint, keys that
 * fall back to tagged digits, and local input that drops the prefix only when the region matches.
 */
using DradeTix.Domain;

namespace DradeTix.Tests;

public class PhoneIdentityTests
{
    [Fact]
    public void CanonicalKeyAndLocalInputOfAnItalianNumber()
    {
        Assert.Equal("+390612345678", PhoneIdentity.Canonical("06 1234 5678", "it"));
        Assert.Equal("+390612345678", PhoneIdentity.Key("0039 06 1234 5678"));
        Assert.Equal("0612345678", PhoneIdentity.LocalInput("+39 06 1234 5678", "IT"));
        Assert.Equal("+39 06 1234 5678", PhoneIdentity.LocalInput("+39 06 1234 5678", "FR"));
        Assert.Equal("06 1234 5678", PhoneIdentity.LocalInput("06 1234 5678", "IT"));
        Assert.Equal("+39", PhoneIdentity.Countries.Single(country => country.Region == "IT").Prefix);
        Assert.Equal("—", PhoneIdentity.Countries[0].Prefix);
    }

    [Fact]
    public void UnparsableAndInvalidInputs()
    {
        // Without a region, a national number cannot be canonicalised; letters or too few digits
        // also give null.
        Assert.Null(PhoneIdentity.Canonical("06 1234 5678"));
        Assert.Null(PhoneIdentity.Canonical("+39 06 12ab"));
        Assert.Null(PhoneIdentity.Canonical("+39 1"));
        Assert.Equal("unparsed-national:0612345678", PhoneIdentity.Key("06 1234 5678"));
        Assert.Equal("unparsed-international:391", PhoneIdentity.Key("+39 1"));
        Assert.Equal("", PhoneIdentity.Key("call me"));
    }
}
