using System;
using System.Collections.Generic;

namespace CalvaVo.Core.Rescue;

/// <summary>One device Windows recognised but has no working driver for.</summary>
public sealed class UndrivenDevice
{
    public required string Name { get; init; }
    public string Class { get; init; } = "";
    public required string DeviceId { get; init; }
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();

    /// <summary>Raw Device Manager problem code: 1 misconfigured, 10 cannot start, 28 no driver installed.</summary>
    public int ErrorCode { get; init; }

    /// <summary>
    /// Either the device class or a keyword in its name marks it as network hardware, so
    /// unnamed-class adapters still count.
    /// </summary>
    public bool IsNetwork =>
        Class.Equals("Net", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Wireless", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Ethernet", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("Network", StringComparison.OrdinalIgnoreCase);

    /// <summary>Key into the localised reason text — the UI never shows a raw code.</summary>
    public string Reason => ErrorCode switch
    {
        1 => "rescue.reason.misconfigured",
        10 => "rescue.reason.cannotstart",
        28 => "rescue.reason.nodriver",
        _ => "rescue.reason.other",
    };
}
