using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrileNix.Licensing;

/// <summary>
/// Our common signed-message envelope: tamper-proof text with an Ed25519 signature
/// (<see cref="Signature"/>) over the raw bytes of the payload. The licence, the plugin package
/// signature and the release signature are all envelopes of this shape, each with its own
/// format that it verifies.
/// </summary>
public sealed record Signed(string Format, string Payload, string Signature)
{
    /// <summary>The envelope's own encoding — the same settings verify and create go through.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The envelope's ready text.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Verifies the envelope and decodes its payload: the format is ours, the base64 is well-formed,
    /// the Ed25519 signature is valid over the raw bytes of the payload, and the payload decodes into
    /// <typeparamref name="T"/>. Anything off is a <see cref="SignatureException"/>.
    /// </summary>
    public static T Open<T>(string json, string format, byte[] publicKey)
    {
        Signed? envelope;
        // Malformed JSON and a null result both give reason 'format', the same as a wrong format
        // marker.
        try { envelope = JsonSerializer.Deserialize<Signed>(json, Json); }
        catch (JsonException) { throw new SignatureException("format"); }
        // The marker must match exactly, so an envelope of another kind is refused before its
        // signature is checked.
        if (envelope is null || envelope.Format != format
                             || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            throw new SignatureException("format");

        byte[] payload, signature;
        // Bad base64 in either field is a format error, not a signature error.
        try { payload = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new SignatureException("format"); }

        // The message that is signed: the format, a newline, and the payload bytes —
        // the format keeps one message kind's signature from being read as another's.
        if (!Ed25519.Verify(publicKey, Message(format, payload), signature))
            throw new SignatureException("signature");

        // The payload is decoded only after the signature holds, so unverified bytes never reach
        // the deserializer; a JSON null payload is refused too.
        try { return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new SignatureException("format"); }
        catch (JsonException) { throw new SignatureException("format"); }
    }

    /// <summary>The bytes the signature covers: the UTF-8 format, a newline, then the payload.</summary>
    public static byte[] Message(string format, byte[] payload)
    {
        // The marker, the newline and UTF-8 are part of what is signed; changing any of them
        // invalidates every signature already issued.
        byte[] head = Encoding.UTF8.GetBytes(format + "\n");
        byte[] message = new byte[head.Length + payload.Length];
        head.CopyTo(message, 0);
        payload.CopyTo(message, head.Length);
        return message;
    }
}
