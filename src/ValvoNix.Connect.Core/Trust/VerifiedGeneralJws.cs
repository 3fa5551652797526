namespace ValvoNix.Connect.Core.Trust;

/// <summary>Signature-verified payload bytes together with the ids of the keys that signed them.</summary>
public sealed record VerifiedGeneralJws(
    ReadOnlyMemory<byte> Payload,
    IReadOnlyList<string> KeyIds);
