/*
 * Unwraps encrypted embedded resources with a key bound to this assembly's own file. Decrypt
 * recognizes a header that starts with Magic. On first use it derives an image key and caches it
 * in _imageKey: ComputeImageHash of the assembly on disk, then
 * StrongNameVerifier.ApplySignatureKey, then an HMAC with the resource key. It uses that image key
 * to unmask the stored content key, checks an HMAC over the IV and ciphertext, and only then
 * decrypts with AES. ComputeImageHash skips the managed resources, the strong-name signature and a
 * 4-byte text-section tail, so those bytes can change without changing the key.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

internal static class ProtectedResourceReader
{
    /// <summary>
    /// Compared against the first four bytes of a resource stream, read as a little-endian UInt32.
    /// </summary>
    public const uint Magic = 826886978u;

    private const ushort DosSignature = 23117;
    private const uint PeSignature = 17744;
    private const int Pe32Magic = 267;
    private const int Pe32PlusMagic = 523;
    /// <summary>
    /// These two constants are the low and high halves of the 8-byte section-name field, compared
    /// as two UInt32 reads.
    /// </summary>
    private const uint TextSectionNameLow = 2019914798u;
    private const uint TextSectionNameHigh = 116u;

    /// <summary>
    /// Holds the derived image key once it has been computed. The field is not synchronized, so
    /// concurrent first calls may each compute it before one stores it.
    /// </summary>
    private static byte[] _imageKey;

    private static byte[] GetResourceKey()
    {
        return Encoding.UTF8.GetBytes("YOUR_RESOURCE_KEY_HERE");
    }

    /// <summary>
    /// Returns the original stream, rewound, when it does not start with Magic. When every check
    /// passes it returns a read-only MemoryStream of plaintext. It returns Stream.Null for a null
    /// stream, a bad length or MAC, and the caught I/O, argument, crypto, access, security and
    /// not-supported errors.
    /// </summary>
    public static Stream Decrypt(Stream stream)
    {
        if (stream == null)
            return Stream.Null;

        var start = stream.Position;
        var reader = new BinaryReader(stream);
        // Fewer than 4 bytes, or a different first word, means a plain resource. The position is
        // restored so the caller reads it from its original start.
        if (stream.Length - start < 4L || reader.ReadUInt32() != Magic)
        {
            stream.Position = start;
            return stream;
        }

        try
        {
            // After the marker come one skipped byte, a 16-byte salt, a 32-byte wrapped key, a
            // 16-byte IV, an Int32 payload length, the payload and a 32-byte MAC.
            reader.ReadByte();
            var salt = ReadBytes(reader, 16);
            var key = ReadBytes(reader, 32);
            var iv = ReadBytes(reader, 16);
            var length = reader.ReadInt32();
            // The length must cover every remaining byte except the 32-byte MAC. For example, with
            // 96 bytes left after the length field, it must be 64.
            if (length < 0 || length != stream.Length - stream.Position - 32L)
                return Stream.Null;

            var payload = ReadBytes(reader, length);
            var expectedMac = ReadBytes(reader, 32);

            // The image key depends only on the assembly file and the resource key, so it is
            // derived once and reused for every resource.
            var imageKey = _imageKey;
            if (imageKey == null)
            {
                // Opens this assembly's own file read-only, sharing read access with other
                // readers.
                using (var file = new FileStream(typeof(ProtectedResourceReader).Assembly.Location, FileMode.Open,
                           FileAccess.Read, FileShare.Read))
                    imageKey = StrongNameVerifier.ApplySignatureKey(ComputeImageHash(file), file);

                using (var hmac = new HMACSHA256(GetResourceKey()))
                    imageKey = hmac.ComputeHash(imageKey);

                _imageKey = imageKey;
            }

            using (var hmac = new HMACSHA256(imageKey))
            {
                // The stored 32-byte key is XOR-ed with HMAC-SHA256(imageKey, salt), which is also
                // 32 bytes, so every byte is unmasked. A different assembly file gives a different
                // mask and therefore a wrong key.
                var mask = hmac.ComputeHash(salt);
                for (var i = 0; i < key.Length; i++)
                    key[i] ^= mask[i];
            }

            // The MAC covers the IV followed by the ciphertext, keyed with the unmasked key, and
            // it must match before any decryption.
            using (var hmac = new HMACSHA256(key))
            {
                hmac.TransformBlock(iv, 0, iv.Length, iv, 0);
                hmac.TransformFinalBlock(payload, 0, payload.Length);
                var actualMac = hmac.Hash;

                // Differences are OR-ed across all 32 bytes instead of stopping at the first
                // mismatch, so the loop does the same work whatever the bytes hold.
                var difference = 0;
                for (var i = 0; i < expectedMac.Length; i++)
                    difference |= expectedMac[i] ^ actualMac[i];

                if (difference != 0)
                    return Stream.Null;
            }

            // Aes.Create defaults to CBC with PKCS7 padding, and the 32-byte key selects AES-256.
            // Bad padding throws CryptographicException, which is caught below.
            using var aes = Aes.Create();
            using var decryptor = aes.CreateDecryptor(key, iv);
            return new MemoryStream(decryptor.TransformFinalBlock(payload, 0, payload.Length), false);
        }
        catch (IOException)
        {
            return Stream.Null;
        }
        catch (ArgumentException)
        {
            return Stream.Null;
        }
        catch (CryptographicException)
        {
            return Stream.Null;
        }
        catch (UnauthorizedAccessException)
        {
            return Stream.Null;
        }
        catch (SecurityException)
        {
            return Stream.Null;
        }
        catch (NotSupportedException)
        {
            return Stream.Null;
        }
    }

    /// <summary>
    /// Returns a SHA-256 over the header block, with the checksum and certificate entry blanked,
    /// and over each section's raw data minus three ranges: the managed resources, the strong-name
    /// signature and the last 4 bytes of the text section's virtual size. Malformed images throw
    /// InvalidDataException.
    /// </summary>
    public static byte[] ComputeImageHash(Stream image)
    {
        var reader = new BinaryReader(image);
        if (image.Length < 64L || ReadUInt16(reader, 0L) != DosSignature)
            throw new InvalidDataException();

        long peHeader = ReadUInt32(reader, 60L);
        if (peHeader < 64L || peHeader > image.Length - 24L || ReadUInt32(reader, peHeader) != PeSignature)
            throw new InvalidDataException();

        int sectionCount = ReadUInt16(reader, peHeader + 6L);
        int optionalHeaderSize = ReadUInt16(reader, peHeader + 20L);
        var optionalHeader = peHeader + 24L;
        int magic = ReadUInt16(reader, optionalHeader);

        // An unknown optional-header magic maps to 0, which the check below rejects.
        var dataDirectoryOffset = magic switch
        {
            Pe32PlusMagic => 112,
            Pe32Magic => 96,
            _ => 0
        };

        var sectionTable = optionalHeader + optionalHeaderSize;
        var headersEnd = sectionTable + sectionCount * 40L;
        // The image needs the 15-entry data directory that reaches the CLI header entry, at least
        // one section, and section headers that fit inside the file.
        if (dataDirectoryOffset == 0 || sectionCount == 0 || optionalHeaderSize < dataDirectoryOffset + 120 ||
            headersEnd > image.Length)
            throw new InvalidDataException();

        var cliHeader = RvaToFileOffset(reader, sectionTable, sectionCount,
            ReadUInt32(reader, optionalHeader + dataDirectoryOffset + 112L), 40L);
        if (cliHeader < 0L)
            throw new InvalidDataException();

        // Offsets 24/28 and 32/36 of the CLI header give the RVA and size of the managed resources
        // and of the signature. A zero size marks that range as absent with offset -1.
        long resourcesSize = ReadUInt32(reader, cliHeader + 28L);
        var resourcesOffset = resourcesSize == 0L
            ? -1L
            : RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32(reader, cliHeader + 24L), resourcesSize);

        long signatureSize = ReadUInt32(reader, cliHeader + 36L);
        var signatureOffset = signatureSize == 0L
            ? -1L
            : RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32(reader, cliHeader + 32L), signatureSize);

        // A range that is declared but cannot be mapped to file bytes makes the image invalid.
        if ((resourcesSize != 0L && resourcesOffset < 0L) || (signatureSize != 0L && signatureOffset < 0L))
            throw new InvalidDataException();

        using var hash = SHA256.Create();
        image.Position = 0L;
        var headers = ReadBytes(reader, checked((int)headersEnd));
        Array.Clear(headers, checked((int)optionalHeader + 64), 4);
        Array.Clear(headers, checked((int)optionalHeader + dataDirectoryOffset + 32), 8);
        hash.TransformBlock(headers, 0, headers.Length, headers, 0);

        var buffer = new byte[8192];
        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long rawPointer = ReadUInt32(reader, section + 20L);
            long rawSize = ReadUInt32(reader, section + 16L);
            if (rawSize == 0L)
                continue;

            if (rawPointer < headersEnd || rawSize > image.Length - rawPointer)
                throw new InvalidDataException();

            var textTail = -1L;
            // Only the section named by the two constants gets a tail exclusion: the 4 bytes
            // ending at its virtual size, when that size is between 4 and the raw size. For
            // example, virtual size 0x1234 with raw pointer 0x400 excludes 0x1630 through 0x1633.
            if (ReadUInt32(reader, section) == TextSectionNameLow && ReadUInt32(reader, section + 4L) == TextSectionNameHigh)
            {
                long virtualSize = ReadUInt32(reader, section + 8L);
                if (virtualSize >= 4L && virtualSize <= rawSize)
                    textTail = rawPointer + virtualSize - 4L;
            }

            // Ranges with a negative start or zero length are ignored, and ranges outside this
            // section never match, so the same three apply to every section.
            var excludedStarts = new[] { resourcesOffset, signatureOffset, textTail };
            var excludedLengths = new[] { resourcesSize, signatureSize, 4L };
            var sectionEnd = rawPointer + rawSize;
            var position = rawPointer;

            // Hashes up to the next excluded start and jumps past any excluded range the position
            // falls inside. For example, a section at 0x200-0x1200 with resources at 0x800-0x900
            // hashes 0x200-0x800 and then 0x900-0x1200.
            while (position < sectionEnd)
            {
                var next = sectionEnd;
                var skipTo = position;
                for (var k = 0; k < excludedStarts.Length; k++)
                {
                    if (excludedStarts[k] < 0L || excludedLengths[k] == 0L)
                        continue;

                    if (position >= excludedStarts[k] && position < excludedStarts[k] + excludedLengths[k])
                        skipTo = Math.Max(skipTo, Math.Min(sectionEnd, excludedStarts[k] + excludedLengths[k]));
                    else if (excludedStarts[k] > position)
                        next = Math.Min(next, excludedStarts[k]);
                }

                if (skipTo > position)
                {
                    position = skipTo;
                }
                else
                {
                    HashRange(image, hash, buffer, position, next - position);
                    position = next;
                }
            }
        }

        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return hash.Hash;
    }

    /// <summary>
    /// Maps an RVA the same way as the verifier's mapping but takes a long size. The first section
    /// whose raw data holds [rva, rva + size) decides, and -1 means the range cannot be mapped.
    /// </summary>
    public static long RvaToFileOffset(BinaryReader reader, long sectionTable, int sectionCount, uint rva, long size)
    {
        if (rva == 0u || size <= 0L)
            return -1L;

        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long virtualAddress = ReadUInt32(reader, section + 12L);
            long rawSize = ReadUInt32(reader, section + 16L);
            if (rva < virtualAddress || rva - virtualAddress > rawSize - size)
                continue;

            var offset = ReadUInt32(reader, section + 20L) + rva - virtualAddress;
            if (offset <= reader.BaseStream.Length - size)
                return offset;

            return -1L;
        }

        return -1L;
    }

    /// <summary>
    /// Seeks before reading, so reads need no particular order.
    /// </summary>
    private static ushort ReadUInt16(BinaryReader reader, long position)
    {
        reader.BaseStream.Position = position;
        return reader.ReadUInt16();
    }

    private static uint ReadUInt32(BinaryReader reader, long position)
    {
        reader.BaseStream.Position = position;
        return reader.ReadUInt32();
    }

    /// <summary>
    /// Short reads become EndOfStreamException, an IOException that Decrypt turns into Stream.Null.
    /// </summary>
    private static byte[] ReadBytes(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new EndOfStreamException();

        return bytes;
    }

    /// <summary>
    /// Feeds length bytes from position into the hash in chunks no larger than the buffer, and
    /// throws if the stream ends first.
    /// </summary>
    private static void HashRange(Stream stream, HashAlgorithm hash, byte[] buffer, long position, long length)
    {
        stream.Position = position;
        while (length > 0L)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (read == 0)
                throw new EndOfStreamException();

            hash.TransformBlock(buffer, 0, read, buffer, 0);
            length -= read;
        }
    }
}
