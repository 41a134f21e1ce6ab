/*
 * Reads the names of the DLLs a PE file imports straight from disk and returns them upper-cased.
 * Of opens the file and turns any exception into an empty list. Read checks the MZ and PE
 * signatures and finds the optional header and its data directories. Walk maps the import table's
 * RVA to a file offset through the section table, then reads each descriptor's name. A zero or
 * out-of-range value stops the read and keeps the names found so far.
 */
namespace CalvaVo.Core.Boost;

using System.IO;
using System.Text;

/// <summary>
/// Imported library (DLL) names from the native side of a PE file: read straight off
/// disk, so it works without privileges, without opening the process, and on a
/// file that has since been deleted. .NET ships no such reader.
/// </summary>
internal static class PeImports
{
    public static IReadOnlyList<string> Of(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the open succeed while another process still holds the file
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            return Read(reader);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IReadOnlyList<string> Read(BinaryReader reader)
    {
        var stream = reader.BaseStream;
        stream.Seek(0, SeekOrigin.Begin);
        if (reader.ReadUInt16() != 0x5A4D) // MZ
        {
            return Array.Empty<string>();
        }

        stream.Seek(0x3C, SeekOrigin.Begin);
        var pe = reader.ReadUInt32();
        // The 24 bytes are the 4-byte PE signature plus the 20-byte file header, so a pointer that
        // leaves less room than that cannot hold them.
        if (pe == 0 || pe > stream.Length - 24)
        {
            return Array.Empty<string>();
        }

        stream.Seek(pe, SeekOrigin.Begin);
        if (reader.ReadUInt32() != 0x00004550) // PE\0\0
        {
            return Array.Empty<string>();
        }

        reader.ReadUInt16(); // machine
        var sections = reader.ReadUInt16();
        stream.Seek(12, SeekOrigin.Current); // timestamp + symbol table + symbol count
        var headerSize = reader.ReadUInt16();
        reader.ReadUInt16(); // characteristics

        var optionalHeader = stream.Position;
        var magic = reader.ReadUInt16();
        // Data directories start 96 bytes into a PE32 optional header and 112 into PE32+, whose
        // wider fields push them back; a PE32+ header at 0x118 puts them at 0x188.
        var directories = optionalHeader + (magic == 0x20B ? 112 : 96); // PE32+ holds 64-bit fields

        return magic switch
        {
            0x10B or 0x20B => Walk(reader, optionalHeader + headerSize, sections, directories),
            _ => Array.Empty<string>(),
        };
    }

    private static List<string> Walk(BinaryReader reader, long sectionTable, int count, long directories)
    {
        var table = ReadSections(reader, sectionTable, count);

        var stream = reader.BaseStream;
        // Each directory entry is 8 bytes (RVA, then size), so +8 skips the export entry and lands
        // on the import RVA.
        stream.Seek(directories + 8, SeekOrigin.Begin); // import table: directory #1
        var rva = reader.ReadUInt32();
        if (rva == 0)
        {
            return new List<string>();
        }

        var importTable = ToFileOffset(table, rva);
        if (importTable is null)
        {
            return new List<string>();
        }

        var names = new List<string>();
        // Each import descriptor is 20 bytes with its name RVA at offset 12; the 512 cap stops a
        // table that lacks a zeroed terminator.
        for (var i = 0; i < 512; i++)
        {
            var entry = importTable.Value + (i * 20L);
            if (entry + 20 > stream.Length)
            {
                break;
            }

            stream.Seek(entry + 12, SeekOrigin.Begin);
            var nameRva = reader.ReadUInt32();
            if (nameRva == 0)
            {
                break; // the zeroed descriptor ends the table
            }

            var nameOffset = ToFileOffset(table, nameRva);
            if (nameOffset is null)
            {
                break;
            }

            var library = ReadAsciiZ(reader, nameOffset.Value);
            if (library.Length == 0)
            {
                break;
            }

            names.Add(library.ToUpperInvariant());
        }

        return names;
    }

    private static List<Section> ReadSections(BinaryReader reader, long at, int count)
    {
        var sections = new List<Section>(count);
        for (var i = 0; i < count; i++)
        {
            var position = at + (i * 40L);
            if (position + 40 > reader.BaseStream.Length)
            {
                break;
            }

            reader.BaseStream.Seek(position + 8, SeekOrigin.Begin);
            var virtualSize = reader.ReadUInt32();
            var virtualAddress = reader.ReadUInt32();
            var rawSize = reader.ReadUInt32();
            var rawAddress = reader.ReadUInt32();
            sections.Add(new Section(virtualAddress, virtualSize, rawAddress, rawSize));
        }

        return sections;
    }

    private static long? ToFileOffset(List<Section> sections, uint rva)
    {
        foreach (var s in sections)
        {
            // Taking the larger of the virtual and raw sizes maps an RVA that falls in either
            // range: with VirtualAddress 0x2000 and RawAddress 0x400, RVA 0x2150 maps to 0x550.
            var end = s.VirtualAddress + Math.Max(s.VirtualSize, s.RawSize);
            if (rva >= s.VirtualAddress && rva < end)
            {
                return s.RawAddress + (rva - s.VirtualAddress);
            }
        }

        return null;
    }

    private static string ReadAsciiZ(BinaryReader reader, long at)
    {
        if (at < 0 || at >= reader.BaseStream.Length)
        {
            return string.Empty;
        }

        reader.BaseStream.Seek(at, SeekOrigin.Begin);
        var bytes = new List<byte>(32);
        // Names are capped at 256 bytes; running off the end of the stream throws, and Of then
        // returns an empty list for the whole file.
        for (var i = 0; i < 256; i++)
        {
            var b = reader.ReadByte();
            if (b == 0)
            {
                break;
            }

            bytes.Add(b);
        }

        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    private readonly record struct Section(uint VirtualAddress, uint VirtualSize, uint RawAddress, uint RawSize);
}
