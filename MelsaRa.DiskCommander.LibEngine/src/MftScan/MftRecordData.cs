/*
 * Plain data for one record: use and directory flags, a base reference, then name, time and
 * attribute, and data-size groups, each headed by its own Has flag.
 */
namespace MelsaRa.DiskCommander.LibEngine.MftScan;

internal struct MftRecordData
{
    public bool InUse;
    public bool IsDirectory;

    public ulong BaseFrn;

    public bool HasFileName;
    public ulong ParentFrn;
    public string Name;
    public byte NameNamespace;

    public bool HasStandardInformation;
    public long CreationTimeFiletime;
    public long LastWriteTimeFiletime;
    public uint Attributes;

    public bool HasData;
    public long DataSize;
    public long DataAllocatedSize;
}
