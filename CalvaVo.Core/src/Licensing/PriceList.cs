using System.Text.Json;

namespace CalvaVo.Core.Licensing;

/// <summary>
/// The server's answer to "what do the plans cost" (/v1/plans): the list prices AND, when the server
/// sends one, a discount offer.
///
/// Like <see cref="Offer"/>, this only turns the bytes into numbers.
///
/// <para>Everything here is for display. The amount actually charged is decided by the licence server.</para>
/// </summary>
public sealed record PriceList(IReadOnlyDictionary<string, int> ListCents, Offer? Offer)
{
    /// <summary>The price right now for a plan code: the discounted price while
    /// its offer is on, the list price otherwise. An unknown code is null.</summary>
    public int? NowCents(string plan) =>
        Offer?.PriceCents.TryGetValue(plan, out var now) == true
            ? now
            : ListCents.TryGetValue(plan, out var list) ? list : (int?)null;

    /// <summary>Whether this plan is on offer at all.</summary>
    public bool OnOffer(string plan) => Offer?.PriceCents.ContainsKey(plan) == true;

    /// <summary>Reads the server's JSON. Null when it is unreadable or lists no plan with a positive price.</summary>
    public static PriceList? Parse(string json, DateTimeOffset now)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("plans", out var plans) || plans.ValueKind != JsonValueKind.Array) return null;

            var list = new Dictionary<string, int>(StringComparer.Ordinal);
            // Entries without a string code or a positive whole-number priceCents are skipped. A
            // repeated code keeps the last price.
            foreach (var plan in plans.EnumerateArray())
                if (plan.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                    && plan.TryGetProperty("priceCents", out var cents) && cents.TryGetInt32(out var dollars) && dollars > 0)
                    list[code.GetString()!] = dollars;
            // A list with no usable plan is null, so the caller keeps its local rates.
            if (list.Count == 0) return null;

            // An offer is read only when "offer" is a JSON object, and it is parsed against the
            // list prices just built and the given time.
            return new PriceList(list, root.TryGetProperty("offer", out var offer) && offer.ValueKind == JsonValueKind.Object ? Offer.Parse(offer, list, now) : null);
        }
        catch { return null; }
    }
}
