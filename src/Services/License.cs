using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WindowPin.Services;

public sealed class LicenseInfo
{
    public bool Valid { get; init; }
    public string Org { get; init; } = "";
    public int Seats { get; init; }
}

/// <summary>
/// Team licence keys: "WPT1.&lt;payload&gt;.&lt;signature&gt;", both base64url; the payload is JSON
/// {"org","seats","exp":"yyyy-MM-dd"} and the signature is RSA-SHA256 over "WPT1.&lt;payload&gt;" by the
/// maker. Reasons: format, payload, no_public_key, signature, expired.
/// </summary>
public static class License
{
    // The maker's public key (RSA XML). This project holds none, so no key can pass.
    private static readonly string MakerPublicKey = null;

    public static LicenseInfo Verify(string key, out string reason)
    {
        var none = new LicenseInfo();
        reason = "format";
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "WPT1") return none;
        byte[] body, sig;
        try { body = FromB64Url(parts[1]); sig = FromB64Url(parts[2]); }
        catch (FormatException) { return none; }
        if (body.Length == 0 || sig.Length == 0) return none;

        reason = "payload";
        Payload p;
        try { p = JsonSerializer.Deserialize<Payload>(body); }
        catch { return none; }
        if (p == null || string.IsNullOrWhiteSpace(p.org) || p.seats <= 0
            || !DateTime.TryParseExact(p.exp, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var exp))
            return none;

        reason = "no_public_key";
        if (string.IsNullOrEmpty(MakerPublicKey)) return none;

        reason = "signature";
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(MakerPublicKey);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig,
                                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return none;
        }
        reason = "expired";
        if (exp < DateTime.UtcNow.Date) return none;

        reason = null;
        return new LicenseInfo { Valid = true, Org = p.org.Trim(), Seats = p.seats };
    }

    private sealed class Payload { public string org { get; set; } public int seats { get; set; } public string exp { get; set; } }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
