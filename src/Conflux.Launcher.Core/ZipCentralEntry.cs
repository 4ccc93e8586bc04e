/*
 * Central-directory entry of a ZIP archive; SpanEnd can be set after construction, and SpanLength
 * measures from the local header offset to it.
 */
namespace Conflux.Launcher;

internal sealed record ZipCentralEntry(
    string Name, ushort Flags, ushort Method, long CompressedLength,
    long Length, long LocalOffset, int ExternalAttributes)
{
    public long SpanEnd { get; set; }
    public long SpanLength => SpanEnd - LocalOffset;
}
