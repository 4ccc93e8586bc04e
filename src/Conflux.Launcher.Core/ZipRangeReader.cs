/*
 * Reads a remote ZIP archive piece by piece through HTTP range requests instead of downloading it
 * whole. ReadDirectoryAsync fetches the tail, finds the end-of-central-directory record, parses
 * the central directory and gives every entry the byte span it occupies. ReadAsync serves every
 * fetch and adds the bytes to BytesFetched. ExtractAsync is static and works on an already fetched
 * span: it checks the local header against the directory entry, inflates or copies the data into a
 * new file, and verifies its length and SHA-256 against the GameFile. ReadDirectoryAsync must run
 * first for SpanEnd and DirectoryOffset to be set.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Conflux.Launcher;

internal sealed class ZipRangeReader
{
    private readonly OriginHttpClient _http;
    private readonly string _path;
    private readonly long _archiveLength;
    /// <summary>
    /// The tail is 64 KiB because the longest archive comment has a 16-bit length.
    /// ReadDirectoryAsync adds 22 bytes for the end record, and ExtractAsync reuses this value as
    /// its copy buffer size.
    /// </summary>
    private const int TailBytes = 64 * 1024;
    /// <summary>
    /// Upper bound on the central directory size; a larger directory is rejected before any second
    /// request is made.
    /// </summary>
    private const int MaximumDirectoryBytes = 8 * 1024 * 1024;

    public ZipRangeReader(OriginHttpClient http, string path, long archiveLength)
    {
        _http = http;
        _path = path;
        _archiveLength = archiveLength;
    }

    /// <summary>
    /// Running total over every ReadAsync call on this instance, the directory reads included.
    /// </summary>
    public long BytesFetched { get; private set; }
    public long DirectoryOffset { get; private set; }

    /// <summary>
    /// Fetches exactly length bytes starting at offset or throws InvalidDataException. The range
    /// must lie inside the archive and fit in one byte array, hence the int.MaxValue limit.
    /// </summary>
    public async Task<byte[]> ReadAsync(long offset, long length, Action<long>? onBytes, CancellationToken cancellationToken)
    {
        if (offset < 0 || length <= 0 || length > int.MaxValue || offset + length > _archiveLength)
        {
            throw new InvalidDataException("Invalid range.");
        }
        // The end passed is inclusive: offset 100 with length 10 asks for bytes 100 to 109.
        using var response = await _http.GetRangeAsync(_path, offset, offset + length - 1, cancellationToken).ConfigureAwait(false);
        var content = response.Content.Headers.ContentRange;
        // A response is rejected unless it is a 206 whose Content-Range matches the request
        // exactly. A total length other than the one given at construction is also rejected, which
        // catches an archive that changed between requests.
        if (response.StatusCode != HttpStatusCode.PartialContent || content is null
            || content.From != offset || content.To != offset + length - 1
            || content.Length != _archiveLength
            || (response.Content.Headers.ContentLength is long contentLength && contentLength != length))
        {
            throw new InvalidDataException("The server did not honour the byte range.");
        }
        var buffer = new byte[length];
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var filled = 0;
        // A stream may return fewer bytes than asked, so this loops until the buffer is full and
        // reports each chunk to onBytes as it arrives; an early end of stream throws.
        while (filled < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new InvalidDataException("Short range read.");
            }
            filled += read;
            BytesFetched += read;
            onBytes?.Invoke(read);
        }
        // One more read must reach end of stream, so a body longer than the announced range is
        // refused.
        if (await input.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException("Range read too long.");
        }
        return buffer;
    }

    public async Task<List<ZipCentralEntry>> ReadDirectoryAsync(CancellationToken cancellationToken)
    {
        // An archive smaller than 65,558 bytes is read whole.
        var tailLength = Math.Min(_archiveLength, TailBytes + 22L);
        var tail = await ReadAsync(_archiveLength - tailLength, tailLength, null, cancellationToken).ConfigureAwait(false);
        var end = -1;
        // Searches backwards for the end record signature. A hit counts only if its own comment
        // length makes it end exactly at the archive's end, so signature bytes inside a comment
        // are not taken for the record.
        for (var index = tail.Length - 22; index >= 0; index--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(index)) == 0x06054b50
                && index + 22 + BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(index + 20)) == tail.Length)
            {
                end = index;
                break;
            }
        }
        if (end < 0)
        {
            throw new InvalidDataException("ZIP end record not found.");
        }
        var record = tail.AsSpan(end);
        // Fields of the end record: the entry count is at 10, the directory size at 12 and the
        // directory offset at 16.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
        var directoryLength = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
        var directoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
        // Disk numbers must be zero and the per-disk count must equal the total, so multi-disk
        // archives are refused; all-ones values mark ZIP64 fields, which are not supported.
        if (BinaryPrimitives.ReadUInt16LittleEndian(record[4..]) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(record[6..]) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(record[8..]) != count
            || count == 0xffff || directoryLength == 0xffffffff || directoryOffset == 0xffffffff)
        {
            throw new InvalidDataException("Unsupported ZIP layout.");
        }
        // The directory must end right where the end record starts. Example: a 1,000,000-byte
        // archive with no comment gives a 65,558-byte tail with end at 65,536, so expectedEnd is
        // 999,978 and offset plus length must equal it.
        var expectedEnd = _archiveLength - tail.Length + end;
        if (directoryLength > MaximumDirectoryBytes || (long)directoryOffset + directoryLength != expectedEnd)
        {
            throw new InvalidDataException("Invalid ZIP directory.");
        }
        DirectoryOffset = directoryOffset;
        var tailStart = _archiveLength - tail.Length;
        // When the directory already lies inside the tail it is copied out of it, saving a second
        // request.
        var directory = directoryOffset >= tailStart
            ? tail.AsMemory((int)(directoryOffset - tailStart), (int)directoryLength).ToArray()
            : await ReadAsync(directoryOffset, directoryLength, null, cancellationToken).ConfigureAwait(false);
        var result = new List<ZipCentralEntry>(count);
        var cursor = 0;
        for (var index = 0; index < count; index++)
        {
            // 46 is the fixed size of a central directory header before its name, extra field and
            // comment.
            if (directory.Length - cursor < 46)
            {
                throw new InvalidDataException("Truncated ZIP directory.");
            }
            var entry = directory.AsSpan(cursor);
            if (BinaryPrimitives.ReadUInt32LittleEndian(entry) != 0x02014b50)
            {
                throw new InvalidDataException("Bad ZIP directory entry.");
            }
            var flags = BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]);
            var method = BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]);
            var compressed = BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[28..]);
            var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[30..]);
            var commentLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[32..]);
            var disk = BinaryPrimitives.ReadUInt16LittleEndian(entry[34..]);
            var externalAttributes = BinaryPrimitives.ReadInt32LittleEndian(entry[38..]);
            var localOffset = BinaryPrimitives.ReadUInt32LittleEndian(entry[42..]);
            // Rejected here are encryption (flag bit 0), entries on another disk, ZIP64 markers
            // and variable fields that would run past the directory.
            if ((flags & 1) != 0 || disk != 0 || compressed == 0xffffffff || length == 0xffffffff || localOffset == 0xffffffff
                || directory.Length - cursor - 46 < nameLength + extraLength + commentLength)
            {
                throw new InvalidDataException("Unsupported ZIP entry.");
            }
            var nameBytes = entry.Slice(46, nameLength);
            // Names without the UTF-8 flag must be plain ASCII.
            if ((flags & 0x0800) == 0 && nameBytes.IndexOfAnyExceptInRange((byte)0, (byte)127) >= 0)
            {
                throw new InvalidDataException("Unsupported entry name encoding.");
            }
            // Decoding throws on invalid UTF-8 instead of substituting characters.
            var name = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(nameBytes);
            result.Add(new ZipCentralEntry(name, flags, method, compressed, length, localOffset, externalAttributes));
            cursor += 46 + nameLength + extraLength + commentLength;
        }

        // A complete directory ends exactly at its self-reported boundary.
        if (cursor != directory.Length)
        {
            throw new InvalidDataException("Trailing ZIP directory bytes.");
        }
        // Sorting by local header offset gives each entry's span. SpanEnd is set on the same
        // objects, so the returned list, in directory order, carries it too.
        var ordered = result.OrderBy(static e => e.LocalOffset).ToList();
        for (var index = 0; index < ordered.Count; index++)
        {
            // ZIP carries no span length: an entry ends where the next one
            // begins, the last one at the central directory.
            ordered[index].SpanEnd = index + 1 < ordered.Count ? ordered[index + 1].LocalOffset : directoryOffset;
            // Two entries at the same offset give an empty span and throw here.
            if (ordered[index].SpanEnd <= ordered[index].LocalOffset || ordered[index].SpanEnd > directoryOffset)
            {
                throw new InvalidDataException("Overlapping ZIP entries.");
            }
        }
        return result;
    }

    /// <summary>
    /// span must start at the entry's local header, and its length bounds the compressed data;
    /// returns the number of bytes written.
    /// </summary>
    public static async Task<long> ExtractAsync(ReadOnlyMemory<byte> span, ZipCentralEntry entry, GameFile file, string destination, CancellationToken cancellationToken)
    {
        var local = span.Span;
        if (local.Length < 30 || BinaryPrimitives.ReadUInt32LittleEndian(local) != 0x04034b50)
        {
            throw new InvalidDataException("Bad local header.");
        }
        var localFlags = BinaryPrimitives.ReadUInt16LittleEndian(local[6..]);
        var localMethod = BinaryPrimitives.ReadUInt16LittleEndian(local[8..]);
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(local[26..]);
        var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(local[28..]);
        var dataOffset = 30L + nameLength + extraLength;
        // The local header must not be encrypted and must name the same method and file as the
        // directory entry, and its compressed data must fit inside span.
        if ((localFlags & 1) != 0 || localMethod != entry.Method || dataOffset + entry.CompressedLength > local.Length
            || !local.Slice(30, nameLength).SequenceEqual(Encoding.UTF8.GetBytes(entry.Name)))
        {
            throw new InvalidDataException("Local header disagrees with the directory.");
        }
        // Method 0 stores data as is, so its compressed and uncompressed sizes must match; method
        // 8 is Deflate; any other method throws.
        using var source = new MemoryStream(span.Slice((int)dataOffset, (int)entry.CompressedLength).ToArray(), writable: false);
        using Stream input = entry.Method switch
        {
            0 => entry.CompressedLength != entry.Length
                ? throw new InvalidDataException("Stored entry length mismatch.")
                : source,
            8 => new DeflateStream(source, CompressionMode.Decompress),
            _ => throw new InvalidDataException("Unsupported compression method.")
        };
        // CreateNew throws if destination already exists, so an existing file is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[TailBytes];
        long count = 0, read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // This is checked before writing, so the output never grows past file.Length, and the
            // hash covers exactly the bytes written.
            if (read > file.Length - count)
            {
                throw new InvalidDataException("Extracted length exceeded.");
            }
            await output.WriteAsync(buffer.AsMemory(0, (int)read), cancellationToken).ConfigureAwait(false);
            hash.AppendData(buffer, 0, (int)read);
            count += read;
        }
        // Both the size and the SHA-256 must match the GameFile; the hex comparison ignores case.
        if (count != file.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("File verification failed.");
        }
        return count;
    }

}
