/*
 * Enumerates partition roles; Other comes first, so a zero-initialised value reads as Other.
 */
namespace CalvaVo.Core.Recovery;

public enum PartitionKind { Other, Efi, Msr, Data, Recovery }
