namespace CalvaVo.Core.Licensing;

/// <summary>
/// A launch offer live on the store right now, as the pricing list describes it. Percent is
/// the discount, PriceCents the offer price per product, Lead the product the offer leads with.
/// Title and Body hold the localized offer text.
/// </summary>
public sealed record Offer(
    string Id,
    int Percent,
    DateTimeOffset EndsUtc,
    string Lead,
    IReadOnlyDictionary<string, int> PriceCents,
    IReadOnlyDictionary<string, string> Title,
    IReadOnlyDictionary<string, string> Body)
{
    /// <summary>The titled offer text for this language, falling back to the English title.</summary>
    public string TitleFor(string lang) =>
        Title.TryGetValue(lang, out var t) ? t : Title.TryGetValue("en", out var en) ? en : "";

    /// <summary>The body line for this language, falling back to English (may be empty).</summary>
    public string BodyFor(string lang) =>
        Body.TryGetValue(lang, out var b) ? b : Body.TryGetValue("en", out var en) ? en : "";

    /// <summary>
    /// Reads one offer object. Returns null for anything that fails the discipline rules: a
    /// bad shape, a date already passed, no price the build recognizes, an offer price that is
    /// not truly below the build's own list price, or no English title.
    /// </summary>
    internal static Offer? Parse(
        System.Text.Json.JsonElement o,
        IReadOnlyDictionary<string, int> list,
        DateTimeOffset now)
    {
        // A missing or non-string id becomes empty, and the check below rejects it.
        var id = o.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? idEl.GetString() ?? ""
            : "";
        // Percent must be 1 to 90 inclusive. An offer ending exactly at now already counts as
        // expired.
        if (id.Length == 0 || !o.TryGetProperty("percent", out var pEl) || !pEl.TryGetInt32(out var percent)
            || percent < 1 || percent > 90
            || !o.TryGetProperty("endsUtc", out var endEl) || endEl.ValueKind != System.Text.Json.JsonValueKind.String
            || !DateTimeOffset.TryParse(endEl.GetString(), out var ends) || ends <= now)
        {
            return null;
        }

        var prices = new Dictionary<string, int>(StringComparer.Ordinal);
        if (o.TryGetProperty("prices", out var pricesEl) && pricesEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var p in pricesEl.EnumerateObject())
            {
                // A price survives only if it is positive, named in the build's list and strictly
                // below it. With a list price of 2999, an offer of 2999 is dropped and 1999 is
                // kept. Unknown names are skipped without error.
                if (p.Value.TryGetInt32(out var cents) && cents > 0 && list.TryGetValue(p.Name, out var listCents)
                    && cents < listCents)
                {
                    prices[p.Name] = cents;
                }
            }
        }
        // An offer with no surviving price is rejected, even when other fields are valid.
        if (prices.Count == 0)
        {
            return null;
        }

        // A lead that is missing, or that names a dropped price, falls back to the first key in
        // prices.
        var lead = o.TryGetProperty("lead", out var leadEl) && leadEl.ValueKind == System.Text.Json.JsonValueKind.String
                   && prices.ContainsKey(leadEl.GetString() ?? "")
            ? leadEl.GetString()!
            : prices.Keys.First();
        var title = Texts(o, "title");
        // English is required because TitleFor falls back to it. Body may have no languages at
        // all.
        return title.ContainsKey("en")
            ? new Offer(id, percent, ends, lead, prices, title, Texts(o, "body"))
            : null;
    }

    private static Dictionary<string, string> Texts(System.Text.Json.JsonElement o, string name)
    {
        // Language keys match case-insensitively. Blank texts are skipped, so TitleFor and BodyFor
        // fall back to English for them.
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (o.TryGetProperty(name, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var p in el.EnumerateObject())
            {
                if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                {
                    texts[p.Name] = p.Value.GetString()!;
                }
            }
        }
        return texts;
    }
}
