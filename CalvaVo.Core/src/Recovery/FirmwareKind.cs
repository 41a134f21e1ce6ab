/*
 * Enumerates firmware types; Unknown comes first, so it is the default value.
 */
namespace CalvaVo.Core.Recovery;

public enum FirmwareKind { Unknown, Bios, Uefi }
