// Stand-in for the native end-to-end engine daldara_mls (an MLS library that can't be had): the two C
// exports E2EEngine.cs calls, the {device?, conversation?, result} / {error} envelope, and the key,
// signature and AEAD helpers the operations in Operations.cs share. ECDSA/ECDH P-256, HKDF-SHA256
// and AES-256-GCM come from System.Security.Cryptography.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DaldaraMls;

public static unsafe class Exports
{
    /// <summary>char* mc_operate_v2(const char* device, const char* conversation, const char* op).</summary>
    [UnmanagedCallersOnly(EntryPoint = "mc_operate_v2")]
    public static byte* OperateV2(byte* device, byte* conversation, byte* op)
    {
        string response;
        try
        {
            response = Call.Run(Read(device), Read(conversation), Read(op));
        }
        catch (Exception ex)
        {
            response = new JsonObject { ["error"] = ex.Message }.ToJsonString();
        }
        var count = Encoding.UTF8.GetByteCount(response);
        var buffer = (byte*)NativeMemory.Alloc((nuint)count + 1);
        Encoding.UTF8.GetBytes(response, new Span<byte>(buffer, count));
        buffer[count] = 0;
        return buffer;
    }

    /// <summary>void mc_free(char*): releases a string returned by mc_operate_v2.</summary>
    [UnmanagedCallersOnly(EntryPoint = "mc_free")]
    public static void Free(byte* value) => NativeMemory.Free(value);

    private static string Read(byte* value) => value == null ? "" : Marshal.PtrToStringUTF8((IntPtr)value) ?? "";
}

internal sealed class MlsException(string message) : Exception(message);

/// <summary>One operation: the parsed states, the op, and whether a state changed.</summary>
internal sealed partial class Call
{
    private const string Zero64 = "0000000000000000000000000000000000000000000000000000000000000000";
    private static readonly ECCurve P256 = ECCurve.NamedCurves.nistP256;

    private readonly JsonObject _op;
    private JsonObject? _dev;
    private JsonObject? _conv;
    private bool _devChanged;
    private bool _convChanged;

    private Call(JsonObject? dev, JsonObject? conv, JsonObject op) { _dev = dev; _conv = conv; _op = op; }

    public static string Run(string device, string conversation, string operation)
    {
        var op = JsonNode.Parse(operation) as JsonObject ?? throw Fail("operation is not a JSON object");
        var call = new Call(State(device), State(conversation), op);
        var result = call.Dispatch(op["action"]?.GetValue<string>() ?? "");
        var envelope = new JsonObject();
        if (call._devChanged) envelope["device"] = call._dev!.ToJsonString();
        if (call._convChanged) envelope["conversation"] = call._conv!.ToJsonString();
        envelope["result"] = result;
        return envelope.ToJsonString();
    }

    private static JsonObject? State(string value)
        => value.Length == 0 ? null : JsonNode.Parse(value) as JsonObject ?? throw Fail("state is not a JSON object");

    private static MlsException Fail(string message) => new(message);

    // ---- op fields ----
    private string Str(string name) => Text(_op, name);
    private long Long(string name) => Num(_op[name], name);
    private bool Bool(string name) => _op[name]?.GetValue<bool>() ?? throw Fail($"missing {name}");
    private byte[] Bytes64(string name) => B64(Str(name), name);

    private static string Text(JsonNode? node, string name)
        => node?[name]?.GetValue<string>() ?? throw Fail($"missing {name}");

    private static long Num(JsonNode? node, string name) => node is JsonValue v
        ? v.TryGetValue(out long l) ? l : long.Parse(v.ToString(), CultureInfo.InvariantCulture)
        : throw Fail($"missing {name}");

    private static byte[] B64(string value, string name)
    {
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { throw Fail($"{name} is not base64"); }
    }

    private static byte[] Unhex(string value, string name)
    {
        try { return Convert.FromHexString(value); }
        catch (FormatException) { throw Fail($"{name} is not hex"); }
    }

    private static string Hex(ReadOnlySpan<byte> value) => Convert.ToHexStringLower(value);
    private static string B64(byte[] value) => Convert.ToBase64String(value);
    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value);
    private static string RandomHex(int bytes) => Hex(RandomNumberGenerator.GetBytes(bytes));

    private static bool IsHex(string? value, int length)
        => value is not null && value.Length == length && value.All(char.IsAsciiHexDigit);

    /// <summary>"user:device:signing_key" of a device in engine (user/device) or server (user_id/device_id) form.</summary>
    private static string DevKey(JsonNode d)
        => $"{Num(d["user"] ?? d["user_id"], "user")}:{Text(d, d["device"] is null ? "device_id" : "device").ToLowerInvariant()}:{Text(d, "signing_key").ToLowerInvariant()}";

    // ---- P-256 keys: public = hex(04||X||Y), private = hex(D) + public ----
    private static (string Private, string Public) NewKey()
    {
        using var key = ECDsa.Create(P256);
        var p = key.ExportParameters(true);
        var pub = Hex([4, .. p.Q.X!, .. p.Q.Y!]);
        return (Hex(p.D!) + pub, pub);
    }

    private static ECParameters Params(string? privateKey, string publicKey)
    {
        var q = Unhex(publicKey, "public key");
        if (q.Length != 65 || q[0] != 4) throw Fail("bad public key");
        return new ECParameters
        {
            Curve = P256,
            Q = new ECPoint { X = q[1..33], Y = q[33..] },
            D = privateKey is null ? null : Unhex(privateKey[..64], "private key"),
        };
    }

    private static string PublicOf(string privateKey)
        => privateKey.Length == 194 ? privateKey[64..] : throw Fail("bad private key");

    private static byte[] Sign(string privateKey, byte[] data)
    {
        using var key = ECDsa.Create(Params(privateKey, PublicOf(privateKey)));
        return key.SignData(data, HashAlgorithmName.SHA256);
    }

    private static bool Verify(string publicKey, byte[] data, byte[] signature)
    {
        using var key = ECDsa.Create(Params(null, publicKey.ToLowerInvariant()));
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    private static byte[] Agree(string privateKey, string peerPublic)
    {
        using var mine = ECDiffieHellman.Create(Params(privateKey, PublicOf(privateKey)));
        using var peer = ECDiffieHellman.Create(Params(null, peerPublic));
        return mine.DeriveRawSecretAgreement(peer.PublicKey);
    }

    // ---- signed blobs: base64(body JSON) "." base64(signature) ----
    private static string SignedBlob(JsonObject body, string privateKey)
    {
        var bytes = Utf8(body.ToJsonString());
        return B64(bytes) + "." + B64(Sign(privateKey, bytes));
    }

    /// <summary>Body of a signed blob whose signature the caller checks with <see cref="Verify"/>.</summary>
    private static (JsonObject Body, byte[] Bytes, byte[] Signature) OpenBlob(string? blob, string name)
    {
        var dot = blob?.IndexOf('.') ?? -1;
        if (dot <= 0) throw Fail($"malformed {name}");
        var bytes = B64(blob![..dot], name);
        JsonObject? body;
        try { body = JsonNode.Parse(bytes) as JsonObject; }
        catch (System.Text.Json.JsonException) { body = null; }
        return (body ?? throw Fail($"malformed {name}"), bytes, B64(blob[(dot + 1)..], name));
    }

    // ---- AES-256-GCM: nonce(12) || ciphertext || tag(16) ----
    private static byte[] Encrypt(byte[] key, byte[] plain, byte[] aad)
    {
        var output = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length), aad);
        return output;
    }

    private static byte[] Decrypt(byte[] key, byte[] sealedData, byte[] aad, string what)
    {
        if (sealedData.Length < 28) throw Fail($"{what} is too short");
        var plain = new byte[sealedData.Length - 28];
        using var gcm = new AesGcm(key, 16);
        try
        {
            gcm.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(12, plain.Length),
                sealedData.AsSpan(sealedData.Length - 16), plain, aad);
        }
        catch (CryptographicException) { throw Fail($"{what} failed authentication"); }
        return plain;
    }

    /// <summary>Encrypt to a P-256 public key (ephemeral ECDH + HKDF + AES-GCM); context binds the use.</summary>
    private static JsonObject SealTo(string recipientPublic, byte[] plain, string context)
    {
        var (ephemeral, ephemeralPublic) = NewKey();
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Agree(ephemeral, recipientPublic), 32,
            Utf8(ephemeralPublic + recipientPublic), Utf8(context));
        return new JsonObject { ["eph"] = ephemeralPublic, ["ct"] = B64(Encrypt(key, plain, Utf8(context))) };
    }

    private static byte[] OpenFrom(string privateKey, JsonNode sealedTo, string context, string what)
    {
        var ephemeralPublic = Text(sealedTo, "eph");
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Agree(privateKey, ephemeralPublic), 32,
            Utf8(ephemeralPublic + PublicOf(privateKey)), Utf8(context));
        return Decrypt(key, B64(Text(sealedTo, "ct"), what), Utf8(context), what);
    }
}
