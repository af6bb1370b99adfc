/*
 * Issues and checks signed license tokens of the form prefix.payload.signature. The payload is the
 * Base64Url-encoded JSON of a license payload, and the signature is an RSA SHA-256 PKCS#1
 * signature over that encoded text. CreateToken normalizes the payload before signing, and
 * ValidateTokenEnvelope checks the shape, the signature and then the expiry. ValidateToken adds a
 * hardware-ID match on top of the envelope result, running both IDs through NormalizeHwid so that
 * formatting differences do not block a match.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalteVio.Shared.Licensing;

public sealed record RsaKeyPair(string PrivateKeyPem, string PublicKeyPem);

public sealed record LicenseValidationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public LicensePayload? Payload { get; init; }

    public static LicenseValidationResult Ok(LicensePayload payload) => new()
    {
        Success = true,
        Message = "License valid",
        Payload = payload
    };

    public static LicenseValidationResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}

public static class LicenseTokenService
{
    private const string Prefix = "TALVOFEN1";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// Returns both keys as PKCS#1 PEM text: the private key signs tokens in CreateToken and the
    /// public key verifies them in the validate methods.
    /// </summary>
    public static RsaKeyPair GenerateKeyPair(int keySize = 3072)
    {
        using var rsa = RSA.Create(keySize);
        return new RsaKeyPair(rsa.ExportRSAPrivateKeyPem(), rsa.ExportRSAPublicKeyPem());
    }

    public static string CreateToken(LicensePayload payload, string privateKeyPem)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPem))
        {
            throw new ArgumentException("Private key PEM is required.", nameof(privateKeyPem));
        }

        // Before anything is signed, forces the version to "1", normalizes the hardware ID, and
        // trims the license ID or fills a blank one with "lic_" plus 32 hex digits.
        var normalized = payload with
        {
            Version = "1",
            Hwid = NormalizeHwid(payload.Hwid),
            LicenseId = string.IsNullOrWhiteSpace(payload.LicenseId)
                ? $"lic_{Guid.NewGuid():N}"
                : payload.LicenseId.Trim()
        };
        var payloadPart = Base64Url.Encode(JsonSerializer.Serialize(normalized, JsonOptions));
        // The signature covers the encoded payload string itself, so verification works on the
        // token's middle segment as it stands, without re-serializing.
        var signaturePart = Sign(payloadPart, privateKeyPem);
        return $"{Prefix}.{payloadPart}.{signaturePart}";
    }

    public static LicenseValidationResult ValidateTokenEnvelope(string token, string publicKeyPem, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return LicenseValidationResult.Fail("License key is empty.");
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return LicenseValidationResult.Fail("Server license public key is not configured.");
        }

        var parts = token.Trim().Split('.');
        // Requires exactly three dot-separated segments and an exact, case-sensitive prefix.
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            return LicenseValidationResult.Fail("License key format is invalid.");
        }

        // The signature is checked before the payload is decoded, so content that fails
        // verification is never deserialized.
        if (!Verify(parts[1], parts[2], publicKeyPem))
        {
            return LicenseValidationResult.Fail("License signature is invalid.");
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeToString(parts[1]), JsonOptions);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Fail("License payload is invalid.");
        }

        if (payload is null)
        {
            return LicenseValidationResult.Fail("License payload is empty.");
        }

        // An expiry exactly equal to now already counts as expired, and passing now lets callers
        // check against a fixed clock.
        if (payload.ExpiresUtc <= (now ?? DateTimeOffset.UtcNow))
        {
            return LicenseValidationResult.Fail("License expired.");
        }

        // The hardware ID in the result is normalized even when the signed payload held it
        // unnormalized.
        return LicenseValidationResult.Ok(payload with { Hwid = NormalizeHwid(payload.Hwid) });
    }

    public static LicenseValidationResult ValidateToken(string token, string hwid, string publicKeyPem, DateTimeOffset? now = null)
    {
        var envelope = ValidateTokenEnvelope(token, publicKeyPem, now);
        if (!envelope.Success || envelope.Payload is null)
        {
            return envelope;
        }

        // An empty expected ID fails for every device, so a token without a hardware ID never
        // passes this check.
        var expected = NormalizeHwid(envelope.Payload.Hwid);
        var actual = NormalizeHwid(hwid);
        // FixedTimeEquals does not exit early at the first differing byte, and inputs of different
        // lengths return false.
        if (expected.Length == 0 || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected),
                Encoding.UTF8.GetBytes(actual)))
        {
            return LicenseValidationResult.Fail("Bu lisans farklı bir cihazda kullanılıyor.");
        }

        return LicenseValidationResult.Ok(envelope.Payload with { Hwid = expected });
    }

    /// <summary>
    /// Trims, uppercases, then keeps only ASCII letters, digits and hyphens. For example, "
    /// ab:cd-12 " becomes "ABCD-12" and null becomes empty.
    /// </summary>
    public static string NormalizeHwid(string value)
    {
        return new string((value ?? "")
            .Trim()
            .ToUpperInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            .ToArray());
    }

    private static string Sign(string payloadPart, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var data = Encoding.UTF8.GetBytes(payloadPart);
        return Base64Url.Encode(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// A malformed signature segment or key PEM makes this return false rather than throw, so
    /// callers report it as an invalid signature.
    /// </summary>
    private static bool Verify(string payloadPart, string signaturePart, string publicKeyPem)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var data = Encoding.UTF8.GetBytes(payloadPart);
            var signature = Base64Url.DecodeToBytes(signaturePart);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
