using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using CalvaVo.Core.Recovery;
using CalvaVo.Stubs;
using Microsoft.AspNetCore.Builder;

namespace CalvaVo.Tests;

public sealed class PhoneLinkTests
{
    /// <summary>The stand-in phone on a free port of 127.0.0.1, started; <paramref name="approve"/> is the person on the phone.</summary>
    static async Task<(WebApplication app, LinkClient client)> Phone(string folder, Func<string, bool> approve)
    {
        var app = PhoneStub.Build(folder, "http://127.0.0.1:0", approve);
        await app.StartAsync();
        return (app, new LinkClient(IPAddress.Loopback, new Uri(app.Urls.Single()).Port));
    }

    [Fact]
    public async Task Pairs_then_sends_the_driver_bundle_sealed_in_chunks()
    {
        using var phoneDir = new TempDir();
        using var drivers = new TempDir();
        using var back = new TempDir();
        string? phoneCode = null, pcCode = null;
        var (app, client) = await Phone(phoneDir.Path, c => { phoneCode = c; return true; });
        await using var _ = app;
        using var me = PcLinkIdentity.CreateNew();

        // Before pairing there is no session to send through.
        Assert.False(await client.SendBundleAsync(me, DriverBundle.Pack(drivers.Path)));

        var profile = new RecoveryInventory { Computer = "PC-1", Windows = "Windows 11 Pro", Build = 22631 };
        var steps = new List<PairStep>();
        var paired = await client.PairAsync(me, profile, c => { pcCode = c; return true; }, steps.Add);
        Assert.True(paired.Ok, paired.Error + paired.Detail);
        Assert.Matches("^[0-9]{6}$", pcCode);
        Assert.Equal(pcCode, phoneCode);
        Assert.Equal(LinkCrypto.PeerId(me.PhonePublicKey!), paired.PhoneId);
        Assert.Equal(PairStep.Done, steps[^1]);
        Assert.Equal(profile.ToJson(), File.ReadAllText(Path.Combine(phoneDir.Path, "profile.json")));

        // Three chunks (256 + 256 + rest KiB) and a file in a subfolder.
        drivers.File("oem12/net.inf", "[Version]\nClass=Net\n");
        File.WriteAllBytes(Path.Combine(drivers.Path, "oem12", "net.sys"), RandomNumberGenerator.GetBytes(600 * 1024));
        drivers.File("oem3.inf", "[Version]\nClass=SCSIAdapter\n");
        var pack = DriverBundle.Pack(drivers.Path);
        Assert.True(await client.SendBundleAsync(me, pack));

        var arrived = File.ReadAllBytes(Path.Combine(phoneDir.Path, "drivers.bundle"));
        Assert.Equal(3, DriverBundle.Unpack(arrived, back.Path));
        foreach (var rel in new[] { "oem12/net.inf", "oem12/net.sys", "oem3.inf" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(drivers.Path, rel)), File.ReadAllBytes(Path.Combine(back.Path, rel)));
        // A target folder chosen with a trailing separator takes the bundle as well.
        using var slash = new TempDir();
        Assert.Equal(3, DriverBundle.Unpack(arrived, slash.Path + Path.DirectorySeparatorChar));
    }

    [Fact]
    public async Task A_wrong_confirmation_is_refused_and_nothing_is_paired()
    {
        using var phoneDir = new TempDir();
        bool approve = false;
        var (app, client) = await Phone(phoneDir.Path, _ => approve);
        await using var _ = app;
        using var me = PcLinkIdentity.CreateNew();

        // The person on the phone says the digits differ.
        var declined = await client.PairAsync(me, new RecoveryInventory(), _ => true);
        Assert.False(declined.Ok);
        Assert.Equal("The codes did not match on the phone.", declined.Error);
        Assert.Null(me.PhonePublicKey);

        // Cancelled on the PC: the phone is never asked.
        Assert.Equal("Pairing cancelled on the PC.", (await client.PairAsync(me, new RecoveryInventory(), _ => false)).Error);

        // Even with the person approving, a tag not made from the shared keys is rejected, and no profile is taken after it.
        approve = true;
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.Single()) };
        var hello = new LinkWire.Hello(1, Convert.ToBase64String(LinkCrypto.PublicKeyBytes(me.Key)), Convert.ToBase64String(new byte[16]));
        (await http.PostAsJsonAsync("link/v1/hello", hello)).EnsureSuccessStatusCode();
        var reply = await (await http.PostAsJsonAsync("link/v1/confirm", new LinkWire.Confirm(Convert.ToBase64String(new byte[32])))).Content.ReadFromJsonAsync<LinkWire.ConfirmReply>();
        Assert.Equal("rejected", reply!.Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("link/v1/profile", new LinkWire.Sealed("profile", ""))).StatusCode);
        Assert.False(File.Exists(Path.Combine(phoneDir.Path, "profile.json")));
    }

    [Fact]
    public void A_sealed_box_opens_only_unchanged_with_its_key_and_type()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32), plain = "driver bytes"u8.ToArray();
        var box = LinkCrypto.Seal(key, "bundle", plain);
        Assert.Equal(12 + plain.Length + 16, box.Length);
        Assert.Equal(plain, LinkCrypto.Open(key, "bundle", box));
        Assert.NotEqual(box, LinkCrypto.Seal(key, "bundle", plain));   // a fresh nonce each time

        // A changed byte anywhere (nonce, ciphertext, tag), another type, another key, or a cut box.
        for (int i = 0; i < box.Length; i++)
        {
            var changed = (byte[])box.Clone();
            changed[i] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => LinkCrypto.Open(key, "bundle", changed));
        }
        Assert.ThrowsAny<CryptographicException>(() => LinkCrypto.Open(key, "profile", box));
        Assert.ThrowsAny<CryptographicException>(() => LinkCrypto.Open(RandomNumberGenerator.GetBytes(32), "bundle", box));
        Assert.ThrowsAny<CryptographicException>(() => LinkCrypto.Open(key, "bundle", box[..27]));
    }
}
