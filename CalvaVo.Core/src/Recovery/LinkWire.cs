using System.Text.Json.Serialization;

namespace CalvaVo.Core.Recovery;

/// <summary>
/// Wire format for pairing with the phone over the local network. Kept separate from the model
/// types because the JSON shapes differ.
/// </summary>
public static class LinkWire
{
    /// <summary>The TCP port the phone listens on.</summary>
    public const int Port = 47110;

    /// <summary>Step 1. PC → phone: "can you reach me?"</summary>
    public sealed record Hello([property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("pcPub")] string PcPub,
        [property: JsonPropertyName("pcNonce")] string PcNonce);

    /// <summary>Step 2. Phone → PC: "yes", with its own key and nonce.</summary>
    public sealed record HelloReply([property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("phonePub")] string PhonePub,
        [property: JsonPropertyName("phoneNonce")] string PhoneNonce);

    /// <summary>Step 3. PC → phone: "here is my tag — do you see the same one?"</summary>
    public sealed record Confirm([property: JsonPropertyName("pcTag")] string PcTag);

    /// <summary>Step 3 reply. Phone → PC: the tag it computed.</summary>
    public sealed record ConfirmReply(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("phoneTag")] string PhoneTag);

    /// <summary>Step 4. One sealed message.</summary>
    public sealed record Sealed(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("box")] string Box);
}
