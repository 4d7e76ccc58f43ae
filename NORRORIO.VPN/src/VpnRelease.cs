/*
 * Parses signed release metadata for the Windows package and checks a downloaded file against it.
 * Parse enforces the size, field set, types and fixed identity values, then verifies an ECDSA
 * signature over a canonical serialization of every field except the signature. It throws
 * InvalidDataException with a short reason code at the first failure. The record keeps the parsed
 * text, and CheckFile compares a file's length and SHA-256 with the recorded size and digest.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace NORRORIO.VPN;

sealed record VpnRelease(
    string Version,
    int Code,
    string Url,
    string Sha,
    long Size,
    string Text)
{
    public const string Base = "https://updates.example/vpn/updates";
    /// <summary>
    /// These are the only allowed keys. Every key except "signature" goes into the signed
    /// dictionary, so a valid document holds nine values there.
    /// </summary>
    static readonly string[] Fields = ["schema", "platform", "package_id", "version", "version_code", "url", "sha256", "size", "certificate_sha256", "signature"];

    public static VpnRelease Parse(string text)
    {
        // The limit counts UTF-8 bytes, not characters, and is checked before any JSON parsing.
        if (Encoding.UTF8.GetByteCount(text) > 8192)
            throw new InvalidDataException("metadata_size");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("metadata_object");
        var values = new SortedDictionary<string, object>(StringComparer.Ordinal);
        string? signature = null;
        foreach (var field in root.EnumerateObject())
        {
            // Unknown or repeated keys are rejected, so each field can appear at most once.
            if (!Fields.Contains(field.Name) || values.ContainsKey(field.Name) ||
                field.Name == "signature" && signature is not null)
                throw new InvalidDataException("metadata_fields");
            if (field.Name is "version_code" or "size")
            {
                // The pattern admits only 1 to 10 digits with no leading zero, sign, fraction or
                // exponent. "42" passes while "042", "4.0" and "4e1" fail, and ten digits always
                // fit GetInt64.
                if (field.Value.ValueKind != JsonValueKind.Number ||
                    !Regex.IsMatch(field.Value.GetRawText(), "^[1-9][0-9]{0,9}$"))
                    throw new InvalidDataException("metadata_integer");
                values[field.Name] = field.Value.GetInt64();
            }
            else
            {
                if (field.Value.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("metadata_string");
                var value = field.Value.GetString()!;
                if (field.Name == "signature") signature = value;
                else values[field.Name] = value;
            }
        }
        if (values.Count != Fields.Length - 1 || signature is null)
            throw new InvalidDataException("metadata_missing");
        var code = (long)values["version_code"];
        var artifactSize = (long)values["size"];
        var version = (string)values["version"];
        var sha = (string)values["sha256"];
        var url = (string)values["url"];
        // The code must fit in an int, so the final cast is lossless. The size must be from 1 to
        // 268435456, the version three groups of one to four digits such as "1.2.30", and the
        // digest 64 lowercase hex characters. The URL must be the exact path under Base for this
        // code, ending "NORRORIO-VPN-42.zip" for code 42.
        if ((string)values["schema"] != "norrorio.vpn.release/1" ||
            (string)values["platform"] != "windows-x64" ||
            (string)values["package_id"] != "NORRORIO.VPN" ||
            (string)values["certificate_sha256"] != "" || code < 1 ||
            code > int.MaxValue || artifactSize < 1 ||
            artifactSize > 268435456 || !Regex.IsMatch(
                version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") ||
            !Regex.IsMatch(sha, @"\A[0-9a-f]{64}\z") ||
            url != $"{Base}/windows-x64/NORRORIO-VPN-{code}.zip")
            throw new InvalidDataException("metadata_identity");
        // Malformed base64 throws FormatException rather than InvalidDataException, and the
        // decoded signature must be 64 to 80 bytes long.
        var bytes = Convert.FromBase64String(signature);
        if (bytes.Length is < 64 or > 80)
            throw new InvalidDataException("signature_size");
        // The signed message is a fixed prefix line followed by the JSON of the nine values. The
        // sorted dictionary writes its keys in ordinal order, so the input's key order does not
        // change the message.
        var argument = Encoding.ASCII.GetBytes(
            "NORRORIO_VPN_UPDATE_V1\n" +
            JsonSerializer.Serialize(values));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhOEbPJfesHVD" +
            "NC9GGEDaE/sUI19TmpgfV40EDaMEHgz4yn0HvouxC7AT48oo" +
            "llIYo2xVdkai8PX8BEtqjz/EaQ=="), out _);
        if (!key.VerifyData(
                argument,
                bytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("signature_rejected");
        return new VpnRelease(version, (int)code, url, sha, artifactSize, text);
    }

    public void CheckFile(string path)
    {
        // The length is compared first, so a file of the wrong size is rejected without hashing.
        if (new FileInfo(path).Length != Size || Hash(path) != Sha)
            throw new InvalidDataException("artifact_changed");
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex matches the lowercase digest format that Parse requires.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
