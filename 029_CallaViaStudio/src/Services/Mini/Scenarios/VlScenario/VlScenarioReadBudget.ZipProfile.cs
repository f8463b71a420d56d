/*
 * Inspects a ZIP archive's raw end record and central directory before the archive is opened, and
 * rejects anything outside a narrow stored-entry profile. Failures raise
 * VlScenarioContractException: InvalidArchive for structural problems, UnsupportedEntry for
 * disallowed features.
 */
using System.Buffers.Binary;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal sealed partial class VlScenarioReadBudget
{
    private const uint EndOfCentralDirectorySignature = 0x06054b50;
    private const uint CentralDirectorySignature = 0x02014b50;
    private const int EndOfCentralDirectoryLength = 22;
    private const int CentralHeaderLength = 46;

    /// <summary>
    /// Reads the raw central directory before the ZIP reader sees it: a single-disk archive with no
    /// trailing comment, at most the entry cap, and every entry stored (method 0), unencrypted,
    /// with a name no longer than a canonical resource name. The stream is left at position zero.
    /// </summary>
    private void ValidateStoredZipProfile(Stream input)
    {
        if (input.Length < EndOfCentralDirectoryLength)
            throw Invalid("ZIP end record is missing.");
        // Read from the last 22 bytes only, so there is no backward scan for the signature.
        var end = new byte[EndOfCentralDirectoryLength];
        input.Position = input.Length - EndOfCentralDirectoryLength;
        input.ReadExactly(end);
        // A comment would move the end record away from the file end; none is allowed.
        if (BinaryPrimitives.ReadUInt32LittleEndian(end) != EndOfCentralDirectorySignature
            || BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(20)) != 0)
            throw Invalid("ZIP end record is not at the end of the archive.");
        // Fields at offsets 4, 6, 8, 10, 12 and 16: this disk, central-directory disk, entries on
        // this disk, total entries, directory size and directory offset.
        ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(4));
        ushort centralDisk = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(6));
        ushort diskEntries = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(8));
        ushort entries = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(10));
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(12));
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(16));
        if (disk != 0 || centralDisk != 0 || diskEntries != entries)
            throw Unsupported("Multi-disk ZIP archives are not accepted.");
        // Counts above the configured cap go to ThrowExceeded before any directory bytes are
        // allocated or read.
        if (entries > _limits.MaximumEntryCount)
            ThrowExceeded("Scenario archive contains too many entries.");
        // The directory must end where the end record begins: in a 1000-byte archive, offset plus
        // size must be 978, for example offset 900 and size 78.
        if (checked((long)offset + size) != input.Length - EndOfCentralDirectoryLength)
            throw Invalid("ZIP central directory is not where the end record says.");

        var directory = new byte[size];
        input.Position = offset;
        input.ReadExactly(directory);
        var position = 0;
        for (var index = 0; index < entries; index++)
        {
            // Each header needs its 46 fixed bytes inside the directory and the central header
            // signature at its start.
            if (position + CentralHeaderLength > directory.Length
                || BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(position)) != CentralDirectorySignature)
                throw Invalid("ZIP central directory entry is invalid.");
            var header = directory.AsSpan(position);
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(header[8..]);
            ushort method = BinaryPrimitives.ReadUInt16LittleEndian(header[10..]);
            ushort nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
            ushort extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
            ushort commentLength = BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
            // Flag bit 0 marks encryption; method 0 means stored, uncompressed.
            if ((flags & 0x0001) != 0 || method != 0)
                throw Unsupported("Only stored, unencrypted entries are accepted.");
            if (nameLength == 0 || nameLength > MaximumCanonicalEntryNameBytes)
                throw Unsupported("Entry name is not a scenario entry name.");
            // Advances past the fixed header and the variable fields: a 20-byte name with no extra
            // field or comment moves 66 bytes.
            position = checked(position + CentralHeaderLength + nameLength + extraLength + commentLength);
        }
        // Together with the per-entry bounds check, this makes the declared entry count consume
        // the directory exactly.
        if (position != directory.Length)
            throw Invalid("ZIP central directory has trailing bytes.");
        // Rewound so the ZIP reader can start from the beginning.
        input.Position = 0;
    }

    private static VlScenarioContractException Invalid(string message) =>
        new(VlScenarioContractErrorCode.InvalidArchive, message);

    private static VlScenarioContractException Unsupported(string message) =>
        new(VlScenarioContractErrorCode.UnsupportedEntry, message);
}
