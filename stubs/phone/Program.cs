// A stand-in for the phone's side of the recovery link, for runs on this machine only: it listens on
// 127.0.0.1 (port LinkWire.Port unless told otherwise) and answers the routes LinkClient calls, the
// mirror of the PC's side, through the core's LinkCrypto. Pairing: it answers hello with its own key
// and a fresh nonce, prints the six digits, refuses a PC tag that doesn't match the keys it derived
// ("rejected"), else proves its own tag, and opens the sealed PC profile (written as profile.json).
// Recovery: it proves the session keys of a paired PC, checks the PC's tag, then opens the sealed
// bundle chunks in order and writes the joined bundle as drivers.bundle. Its key and the paired PCs
// live only as long as the process. The person's "Approve" is taken as given unless a caller decides.
//
//   dotnet run --project stubs/phone -- <folder> [http://127.0.0.1:47110]
//   new LinkClient(IPAddress.Loopback)

using CalvaVo.Stubs;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/phone -- <folder> [url]");
    return 2;
}
var app = PhoneStub.Build(args[0], args.ElementAtOrDefault(1) ?? PhoneStub.DefaultUrl);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Stand-in phone for the recovery link: {app.Urls.First()}, writing to {Path.GetFullPath(args[0])} — Ctrl+C to stop"));
app.Run();
return 0;

namespace CalvaVo.Stubs
{
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using CalvaVo.Core.Recovery;

    public static class PhoneStub
    {
        public static readonly string DefaultUrl = $"http://127.0.0.1:{LinkWire.Port}";

        /// <summary>The phone on <paramref name="url"/> (port 0 picks a free one), not yet started. <paramref name="approve"/>
        /// gets the six digits the phone shows and says whether the person approved; without it they are printed and approved.</summary>
        public static WebApplication Build(string folder, string url, Func<string, bool>? approve = null)
        {
            approve ??= code => { Console.WriteLine($"Pairing code on the phone: {code}"); return true; };
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            var me = LinkCrypto.NewKey();
            byte[] myPub = LinkCrypto.PublicKeyBytes(me);
            var paired = new Dictionary<string, byte[]>();   // PeerId -> PC public key
            var gate = new object();
            byte[]? pcPub = null;                             // the pairing under way
            string? pendingCode = null;
            LinkCrypto.SessionKeys? pairKeys = null, session = null;
            bool confirmed = false, sessionOpen = false;
            var chunks = new List<byte[]>();

            var v1 = app.MapGroup("/link/v1");
            v1.MapPost("/hello", (LinkWire.Hello h) =>
            {
                if (h.V != LinkCrypto.Version)
                    return Results.BadRequest();
                byte[] pub = Convert.FromBase64String(h.PcPub), pcNonce = Convert.FromBase64String(h.PcNonce);
                byte[] nonce = RandomNumberGenerator.GetBytes(16);
                var keys = LinkCrypto.Derive(me, pub, pcNonce, nonce);
                // The code is shown (and approved or not) when the PC's tag comes in.
                string code = LinkCrypto.ShortCode(pub, myPub, pcNonce, nonce);
                lock (gate) (pcPub, pairKeys, pendingCode, confirmed) = (pub, keys, code, false);
                return Results.Json(new LinkWire.HelloReply(LinkCrypto.Version, Convert.ToBase64String(myPub), Convert.ToBase64String(nonce)));
            });
            v1.MapPost("/confirm", (LinkWire.Confirm c) =>
            {
                LinkCrypto.SessionKeys? keys; string? code;
                lock (gate) (keys, code) = (pairKeys, pendingCode);
                if (keys is null || code is null)
                    return Results.Json(new LinkWire.ConfirmReply("rejected", null!));
                bool tagOk = CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(c.PcTag), LinkCrypto.ConfirmTag(keys, "pc"));
                if (!tagOk || !approve(code))
                {
                    lock (gate) (pcPub, pairKeys, pendingCode) = (null, null, null);
                    return Results.Json(new LinkWire.ConfirmReply("rejected", null!));
                }
                lock (gate) confirmed = true;
                return Results.Json(new LinkWire.ConfirmReply("ok", Convert.ToBase64String(LinkCrypto.ConfirmTag(keys, "phone"))));
            });
            v1.MapPost("/profile", (LinkWire.Sealed s) =>
            {
                byte[]? pub; LinkCrypto.SessionKeys? keys;
                lock (gate) (pub, keys) = confirmed ? (pcPub, pairKeys) : (null, null);
                if (pub is null || keys is null || s.Type != "profile")
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                byte[] json = LinkCrypto.Open(keys.MessageKey, "profile", Convert.FromBase64String(s.Box));
                using (JsonDocument.Parse(json)) { }   // a profile that is not JSON throws: not accepted
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "profile.json"), json);
                lock (gate) { paired[LinkCrypto.PeerId(pub)] = pub; (pcPub, pairKeys, pendingCode, confirmed) = (null, null, null, false); }
                return Results.Ok();
            });
            v1.MapPost("/rhello", (RHello h) =>
            {
                byte[]? pub;
                lock (gate) paired.TryGetValue(h.Pc, out pub);
                if (h.V != LinkCrypto.Version || pub is null)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                byte[] nonce = RandomNumberGenerator.GetBytes(16);
                var keys = LinkCrypto.DeriveRecovery(me, pub, Convert.FromBase64String(h.PcNonce), nonce);
                lock (gate) { (session, sessionOpen) = (keys, false); chunks.Clear(); }
                return Results.Json(new { phoneNonce = Convert.ToBase64String(nonce), phoneTag = Convert.ToBase64String(LinkCrypto.ConfirmTag(keys, "phone-recovery")) });
            });
            v1.MapPost("/rconfirm", (RConfirm c) =>
            {
                lock (gate)
                {
                    sessionOpen = session is not null &&
                        CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(c.Tag), LinkCrypto.ConfirmTag(session, "pc-recovery"));
                    if (!sessionOpen) session = null;
                    return sessionOpen ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden);
                }
            });
            v1.MapPost("/bundle", (BundleChunk b) =>
            {
                lock (gate)
                {
                    // Chunks come in order, each sealed on its own; a gap, a replay or a box that won't open ends the session.
                    if (!sessionOpen || session is null || b.Type != "bundle" || b.Index != chunks.Count || b.Total < 1 || b.Index >= b.Total)
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    try { chunks.Add(LinkCrypto.Open(session.MessageKey, "bundle", Convert.FromBase64String(b.Box))); }
                    catch (CryptographicException) { (session, sessionOpen) = (null, false); chunks.Clear(); return Results.StatusCode(StatusCodes.Status403Forbidden); }
                    if (chunks.Count == b.Total)
                    {
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(Path.Combine(folder, "drivers.bundle"), chunks.SelectMany(c => c).ToArray());
                        (session, sessionOpen) = (null, false);
                        chunks.Clear();
                    }
                    return Results.Ok();
                }
            });
            return app;
        }

        internal sealed record RHello(int V, string Pc, string PcNonce);
        internal sealed record RConfirm(string Tag);
        internal sealed record BundleChunk(string Type, int Index, int Total, string Box);
    }
}
