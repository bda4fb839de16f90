/*
 * Holds one .debug_line unit's bytes and decodes its header only when asked. The constructor just
 * stores the bytes, table and int size. read walks the header fields in DWARF order, using the
 * version to decide which optional fields are present. It then hands the reader to the directory
 * and file list readers for that version, and because the reader is passed by ref, each helper
 * continues where the previous one stopped.
 */
using Microsoft.Extensions.Logging;

using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Utils;

namespace Jalvara.Unix.DebugLibrary.Locations;

internal class DwarfProgramFile
{
    public DwarfProgramFile()
    {
    }
}

internal sealed class ProgramHeader
   : LazyLoadedItem
{
    private LineProgramTable lineProgramTable;
    private ReadOnlyMemory<byte> data;
    private readonly DwarfIntSize intSize;

    public ProgramHeader(LineProgramTable lineProgramTable, ReadOnlyMemory<byte> data, DwarfIntSize intSize)
    {
        this.lineProgramTable = lineProgramTable;
        this.data = data;
        this.intSize = intSize;
    }

    private void read()
    {
        MemoryReader reader = new(data, intSize);

        var version = reader.Read<DwarfVersion>();
        // Version 5 adds the address and segment selector sizes, and version 4 adds the maximum
        // operations per instruction. For an older version both flags are false, and the absent
        // fields are set to -1 without reading any bytes.
        bool hasAddressingInfo = version >= DwarfVersion.v5;
        bool hasMaxOperations = version >= DwarfVersion.v4;

        int addressSize = hasAddressingInfo ? reader.ReadByte() : -1;
        int segmentSelectorSize = hasAddressingInfo ? reader.ReadByte() : -1;

        // ReadInt reads 4 or 8 bytes, depending on the int size the reader was created with.
        var headerLength = reader.ReadInt();

        var minInstructionLength = reader.ReadByte();
        int maxOpInstructions = hasMaxOperations ? reader.ReadByte() : -1;
        bool defaultIsStmt = reader.ReadBool();
        int lineBase = reader.ReadSByte();
        var lineRange = reader.ReadByte();
        var opcodeBase = reader.ReadByte();

        // There is one length per standard opcode from 1 to opcodeBase - 1. For example,
        // opcodeBase 13 fills indices 0 to 11 with the lengths of opcodes 1 to 12.
        var standardOpcodeLengthsCount = opcodeBase - 1;
        var standardOpcodeLengths = new uint[standardOpcodeLengthsCount];

        for (int i = 1; i < opcodeBase; i++)
        {
            var val = (uint)reader.ReadULEB128();
            standardOpcodeLengths[i - 1] = val;
        }

        List<string> includeDirectories = new();
        List<string> files = new();

        // Only in DWARF 5
        if (version >= DwarfVersion.v5)
        {
            readDirectoriesV5(ref reader, includeDirectories, files);
            return;
        }
        else
        {
            readDirectoriesV4(ref reader, includeDirectories);
            readFilesV4(ref reader, files);
        }
    }

    /// <summary>
    /// Reads file entries until an empty name, which ends the list. Each name is followed by
    /// three ULEB128 numbers: directory index, modification time and length.
    /// </summary>
    private static void readFilesV4(ref MemoryReader reader, List<string> list)
    {
        while (true)
        {
            var itemName = reader.ReadString(true);

            if (string.IsNullOrEmpty(itemName))
                break;

            reader.ReadULEB128();
            reader.ReadULEB128();
            reader.ReadULEB128();
            list.Add(itemName);
        }
    }

    /// <summary>
    /// Collects include directory names until an empty name ends the list, the same terminator the
    /// file list uses.
    /// </summary>
    private static void readDirectoriesV4(ref MemoryReader reader, List<string> list)
    {
        while (true)
        {
            var itemName = reader.ReadString(true);

            if (string.IsNullOrEmpty(itemName))
                break;

            list.Add(itemName);
        }
    }

    /// <summary>
    /// Reads the directory entry format count and its pairs of content type and form codes, then
    /// the directory count. Under DWARF 5, the format pairs decide how each later directory entry
    /// is encoded.
    /// </summary>
    private void readDirectoriesV5(ref MemoryReader reader, List<string> includeDirs, List<string> files)
    {
        var directoryEntryFormatCount = reader.ReadByte();
        for (int i = 0; i < directoryEntryFormatCount; i++)
        {
            var contentTypeCode = reader.ReadULEB128();
            var formCode = reader.ReadULEB128();
        }

        var directoriesCount = reader.ReadULEB128();
    }
}
