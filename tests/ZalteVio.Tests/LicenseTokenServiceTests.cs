/*
 * Tests RSA-signed license tokens. A single 2048-bit key pair is generated once for the class;
 * tokens are created with its private PEM and validated with its public PEM against an expected
 * hardware id and a given clock. The tests pin down hardware id normalisation, the default payload
 * fields, a token with no expiry, and the distinct message returned for each kind of failure.
 */
using ZalteVio.Shared.Licensing;

namespace ZalteVio.Tests;

public class LicenseTokenServiceTests
{
    /// <summary>
    /// Generating a key is costly, so every test in the class shares this static pair.
    /// </summary>
    private static readonly RsaKeyPair Keys = LicenseTokenService.GenerateKeyPair(2048);
    private static readonly DateTimeOffset Expiry = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The default hardware id " ab:cd-12 " has spaces, a colon and lower case, and the first test
    /// expects it to come back as "ABCD-12".
    /// </summary>
    private static string Token(string hwid = " ab:cd-12 ", DateTimeOffset? expires = null) =>
        LicenseTokenService.CreateToken(new LicensePayload { Hwid = hwid, ExpiresUtc = expires ?? Expiry }, Keys.PrivateKeyPem);

    [Fact]
    public void TokenValidatesOnItsOwnHardwareId()
    {
        // The clock is one day before expiry, so only the hardware match decides the result; the
        // caller's "abcd-12" matches after the same normalisation.
        var result = LicenseTokenService.ValidateToken(Token(), "abcd-12", Keys.PublicKeyPem, Expiry.AddDays(-1));

        Assert.True(result.Success, result.Message);
        Assert.Equal("ABCD-12", result.Payload!.Hwid);
        // Version and a lic_ prefixed id are present even though the payload set neither.
        Assert.Equal("1", result.Payload.Version);
        Assert.StartsWith("lic_", result.Payload.LicenseId);
    }

    [Fact]
    public void TokenWithoutExpiryNeverExpires()
    {
        var token = LicenseTokenService.CreateToken(new LicensePayload { Hwid = "ABCD-12" }, Keys.PrivateKeyPem);

        // With no ExpiresUtc set, even DateTimeOffset.MaxValue as the clock passes.
        Assert.True(LicenseTokenService.ValidateToken(token, "ABCD-12", Keys.PublicKeyPem, DateTimeOffset.MaxValue).Success);
    }

    [Fact]
    public void EachFaultFailsWithItsOwnMessage()
    {
        var token = Token();
        var parts = token.Split('.');
        // Putting another token's payload between this token's header and signature keeps the
        // format valid but breaks the signature.
        var otherPayload = Token(hwid: "OTHER").Split('.')[1];
        var before = Expiry.AddDays(-1);

        Assert.Equal("License signature is invalid.",
            LicenseTokenService.ValidateToken($"{parts[0]}.{otherPayload}.{parts[2]}", "ABCD-12", Keys.PublicKeyPem, before).Message);
        Assert.Equal("Bu lisans farklı bir cihazda kullanılıyor.",
            LicenseTokenService.ValidateToken(token, "ABCD-13", Keys.PublicKeyPem, before).Message);
        // Validating at exactly the expiry instant already counts as expired.
        Assert.Equal("License expired.",
            LicenseTokenService.ValidateToken(token, "ABCD-12", Keys.PublicKeyPem, Expiry).Message);
        // A fourth dot-separated part fails the format check rather than the signature check.
        Assert.Equal("License key format is invalid.",
            LicenseTokenService.ValidateToken(token + ".x", "ABCD-12", Keys.PublicKeyPem, before).Message);
        // A signature part that is not valid base64 is reported as an invalid signature, not as a
        // format error.
        Assert.Equal("License signature is invalid.",
            LicenseTokenService.ValidateToken($"{parts[0]}.{parts[1]}.not*base64", "ABCD-12", Keys.PublicKeyPem, before).Message);
        Assert.Equal("License key is empty.", LicenseTokenService.ValidateToken(" ", "ABCD-12", Keys.PublicKeyPem).Message);
        // An empty public key is reported as a server configuration problem, even for a good
        // token.
        Assert.Equal("Server license public key is not configured.", LicenseTokenService.ValidateToken(token, "ABCD-12", "").Message);
    }

    [Fact]
    public void TokenWhoseHardwareIdNormalisesToNothingNeverValidates()
    {
        // "::" normalises to nothing, like the empty expected id, yet the two empty values are not
        // treated as a match.
        var result = LicenseTokenService.ValidateToken(Token(hwid: "::"), "", Keys.PublicKeyPem, Expiry.AddDays(-1));

        Assert.Equal("Bu lisans farklı bir cihazda kullanılıyor.", result.Message);
    }
}
