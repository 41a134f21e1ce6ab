/*
 * Holds the main window's fixed lookup tables and its DNS switching logic. The tables are pro card
 * ids with icon path geometry and orb style, phone brand labels, the brand keys that carry notes,
 * the trial tool ids and shared brushes. Both DNS methods load the network reading into _reading
 * with LoadNet only when it is missing. Each then picks the first DNS entry that has a measured
 * median and is not current, and passes its address to _internet.ApplyDns. The click handler asks
 * first, reports in NetStatus and reloads, while the helper applies silently and returns success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using CalvaVo.Core;
using CalvaVo.Core.Boost;
using CalvaVo.Core.Doctor;
using CalvaVo.Core.Drivers;
using CalvaVo.Core.Hardware;
using CalvaVo.Core.History;
using CalvaVo.Core.Eco;
using CalvaVo.Core.Network;
using CalvaVo.Core.ProFeatures;
using CalvaVo.Core.Programs;
using CalvaVo.Core.Recovery;
using CalvaVo.Core.Rescue;
using CalvaVo.Core.Runtimes;
using CalvaVo.Core.Scanning;
using CalvaVo.Core.Scheduling;
using CalvaVo.Core.Shield;
using CalvaVo.Core.Startup;

namespace CalvaVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pages are switched by checking the matching nav toggle rather than by changing content here.
    /// </summary>
    private void ShowRuntimes() => NavRuntimes.IsChecked = true;
    private void ShowBoost() => NavBoost.IsChecked = true;

    // Pro card order: id, icon path geometry, orb style
    private static readonly (string Id, string Path, string Orb)[] ProCards =
    {
        ("slow", "M3.6,16.4 A8.4,8.4 0 1 1 20.4,16.4 M12,16 L16.2,9.6 M12,16 m-1.2,0 a1.2,1.2 0 1 0 2.4,0 a1.2,1.2 0 1 0 -2.4,0", "OrbOrange"),
        ("report", "M6.4,2.8 H14 L18.6,7.4 V21.2 H6.4 Z M13.8,2.8 V7.6 H18.6 M9.2,12 H15.8 M9.2,15 H15.8 M9.2,18 H13.4", "OrbGreen"),
        ("turbo", "M12,2.8 A9.2,9.2 0 1 0 21.2,12 M12,12 L18.4,5.6 M15.2,4.4 H19.6 V8.8", "OrbPurple"),
        ("ghost", "M6,21 V10 A6,6 0 0 1 18,10 V21 L15.6,19 L13.2,21 L10.8,19 L8.4,21 Z M9.6,11 h0.8 M13.6,11 h0.8", "OrbBlue"),
        ("fix", "M14.6,3.4 A5,5 0 0 0 9.4,9.8 L3.4,15.8 A2,2 0 0 0 6.2,18.6 L12.2,12.6 A5,5 0 0 0 18.6,7.4 L15.6,10.4 L13,9.8 L12.4,7.2 Z", "OrbBlue"),
        ("faster", "M13.4,2.6 L5.4,13.2 H10.8 L10.2,21.4 L18.6,10.4 H12.9 Z", "OrbPurple"),
        ("space", "M4.4,6.6 A7.6,3 0 0 1 19.6,6.6 A7.6,3 0 0 1 4.4,6.6 Z M4.4,6.6 V17.4 A7.6,3 0 0 0 19.6,17.4 V6.6 M9,13 L11.2,15.2 L15.4,11", "OrbGreen"),
        ("update", "M20,12 A8,8 0 1 1 17.6,6.3 M20,3.6 V8.4 H15.2 M12,8.2 V12.4 L14.8,14", "OrbOrange"),
        ("undo", "M9,5.4 L4.4,10 L9,14.6 M4.6,10 H14 A5.6,5.6 0 0 1 14,21.2 H9.4", "OrbBlue"),
    };

    /// <summary>
    /// Maps each brand key to its display label, and the "other" key has an empty label.
    /// </summary>
    private static readonly (string Key, string Brand)[] RlBrands =
    {
        ("miui", "Xiaomi · Redmi · POCO — MIUI"),
        ("hyperos", "Xiaomi · Redmi · POCO — HyperOS"),
        ("samsung", "Samsung Galaxy — One UI"),
        ("pixel", "Google Pixel"),
        ("oneplus", "OnePlus — OxygenOS"),
        ("oppo", "OPPO · realme — ColorOS / realme UI"),
        ("motorola", "Motorola"),
        ("honor", "Honor — MagicOS"),
        ("huawei", "Huawei — EMUI / HarmonyOS"),
        ("nothing", "Nothing Phone"),
        ("other", ""),
    };

    /// <summary>
    /// A subset of the RlBrands keys.
    /// </summary>
    private static readonly HashSet<string> RlBrandNotes = new()
    {
        "miui", "hyperos", "samsung", "huawei", "oneplus", "oppo"
    };

    /// <summary>
    /// Every id here also appears in ProCards.
    /// </summary>
    private static readonly string[] TrialTools =
    {
        "fix", "faster", "space", "update", "undo", "report"
    };

    /// <summary>
    /// Shared static instances, so every use gets the same brush objects.
    /// </summary>
    private static readonly SolidColorBrush RlBlue = new(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly SolidColorBrush RlGreen = new(Color.FromRgb(0x16, 0x73, 0x45));
    private static readonly SolidColorBrush RlGrey = new(Color.FromRgb(0xE2, 0xE8, 0xF0));
    private static readonly SolidColorBrush RlRed = new(Color.FromRgb(0xB4, 0x23, 0x36));

    // Prints a value in the current number format
    internal static string FormatNumber(double value, string format) =>
        value.ToString(format, CultureInfo.CurrentCulture);

    private async void UseBestDnsClicked(object sender, RoutedEventArgs e)
    {
        // LoadNet runs only when no reading is cached. If it yields null, the ?. below makes best
        // null and the no-best message is shown.
        _reading ??= await LoadNet();

        // The choice follows the list's order, so the first measured, non-current entry wins and
        // unmeasured entries are skipped.
        var best = _reading?.Dns.FirstOrDefault(
            d => d.MedianMs.HasValue && !d.IsCurrent);
        if (best is null)
        {
            NetStatus.Text = _strings["net.nobest"];
            return;
        }

        // The ! holds because a non-null best implies a reading. This is the first other measured
        // entry, passed as a second address, and it may be null when best is the only one
        // measured.
        var current = _reading!.Dns.FirstOrDefault(d => d.MedianMs.HasValue && d.Address != best.Address);

        var pick = MessageBox.Show(
            $"{_strings["net.usebest"]}: {best.Name}\n\n{_strings["net.dnsask"]}",
            "CalvaVo", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Any answer other than OK, including closing the box, leaves DNS untouched.
        if (pick != MessageBoxResult.OK)
        {
            return;
        }

        // The bool returned by ApplyDns chooses between the done and failed messages.
        NetStatus.Text = _internet.ApplyDns(best.Address, current?.Address)
            ? _strings["net.dnsdone"]
            : _strings["net.dnsfailed"];
        // Refreshes the network view after the change, and the result is not stored into _reading
        // here.
        await LoadNet();
    }

    /// <summary>
    /// Uses the same pick as the click handler but with no prompt and no second address. It returns
    /// false when nothing qualifies or ApplyDns fails, and it does not reload.
    /// </summary>
    private async Task<bool> ApplyBestDnsAsync()
    {
        _reading ??= await LoadNet();
        var best = _reading?.Dns.FirstOrDefault(d => d.MedianMs.HasValue && !d.IsCurrent);
        return best is not null
            && _internet.ApplyDns(best.Address, null);
    }
}
