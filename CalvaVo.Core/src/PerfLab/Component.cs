/*
 * Two enums: hardware components, and file-system states ranging from no errors to full repair,
 * plus Unknown.
 */
namespace CalvaVo.Core.PerfLab;

public enum Component { Memory, Graphics, Processor, Storage }
public enum FileSystemState { NoErrors, ScanNeeded, SpotFixNeeded, FullRepairNeeded, Unknown }
