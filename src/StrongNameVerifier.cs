/*
 * Checks a .NET assembly image's strong-name RSA signature against a public key blob, and uses the
 * result to decide whether key material passes through unchanged. VerifySignature walks the PE
 * headers to the CLI header and finds the signature blob. It then hashes the header block and the
 * sections, blanking two header fields and skipping the signature bytes, and checks a PKCS#1
 * signature over that digest. Every helper seeks to an absolute position before it reads, so the
 * shared stream position never carries meaning between calls. The caught I/O, argument, overflow
 * and crypto errors all turn into false.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal static class StrongNameVerifier
{
    private const ushort DosSignature = 23117;
    private const uint PeSignature = 17744;
    private const int Pe32Magic = 267;
    private const int Pe32PlusMagic = 523;
    private const uint RsaPublicKeyMagic = 826364754;
    private const uint StrongNameSignedFlag = 8;
    private const uint CalgSha1 = 32772;
    private const uint CalgSha256 = 32780;
    private const uint CalgSha384 = 32781;
    private const uint CalgSha512 = 32782;

    private static byte[] GetPublicKeyBlob()
    {
        return null;
    }

    /// <summary>
    /// Returns data unchanged when there is no key blob or when the image's signature verifies
    /// against it. Otherwise it returns an HMAC-SHA256 of data keyed with the blob, so a key
    /// derived from the result changes whenever the signature does not check.
    /// </summary>
    internal static byte[] ApplySignatureKey(byte[] data, Stream image)
    {
        var publicKeyBlob = GetPublicKeyBlob();
        if (publicKeyBlob == null || VerifySignature(image, publicKeyBlob))
            return data;

        using var hmac = new HMACSHA256(publicKeyBlob);
        return hmac.ComputeHash(data);
    }

    /// <summary>
    /// Returns true only when every structural check passes and the RSA signature matches the
    /// recomputed digest. The image must be seekable, and its position is left wherever the last
    /// read stopped.
    /// </summary>
    internal static bool VerifySignature(Stream image, byte[] publicKeyBlob)
    {
        try
        {
            // 33 bytes is the smallest blob that reaches the modulus at offset 32. The exact
            // length is checked later against the key's bit length.
            if (publicKeyBlob == null || publicKeyBlob.Length < 33 || !image.CanSeek)
                return false;

            var reader = new BinaryReader(image);
            // 64 bytes covers the DOS header, whose last 4-byte field at offset 60 points to the
            // PE header.
            if (image.Length < 64L || ReadUInt16(reader, 0L) != DosSignature)
                return false;

            long peHeader = ReadUInt32(reader, 60L);
            // The PE header must start after the DOS header and leave room for the 4-byte
            // signature and the 20-byte file header, hence Length - 24.
            if (peHeader < 64L || peHeader > image.Length - 24L || ReadUInt32(reader, peHeader) != PeSignature)
                return false;

            int sectionCount = ReadUInt16(reader, peHeader + 6L);
            int optionalHeaderSize = ReadUInt16(reader, peHeader + 20L);
            var optionalHeader = peHeader + 24L;
            int magic = ReadUInt16(reader, optionalHeader);
            if (magic != Pe32Magic && magic != Pe32PlusMagic)
                return false;

            // Data directories start at 96 in PE32 and at 112 in PE32+.
            var dataDirectoryOffset = magic == Pe32Magic ? 96 : 112;
            // 120 bytes is 15 eight-byte directory entries, which is enough to include the CLI
            // header entry at index 14 (offset 112).
            if (optionalHeaderSize < dataDirectoryOffset + 120 || sectionCount == 0)
                return false;

            var sectionTable = optionalHeader + optionalHeaderSize;
            // Each section header is 40 bytes. For example, 3 sections after a table at 0x178 end
            // the header block at 0x1F0.
            var headersEnd = sectionTable + sectionCount * 40L;
            // The 4-byte field just before the directories holds their count, which must also
            // reach 15.
            if (headersEnd > image.Length || ReadUInt32(reader, optionalHeader + dataDirectoryOffset - 4L) < 15u)
                return false;

            var cliHeaderRva = ReadUInt32(reader, optionalHeader + dataDirectoryOffset + 112L);
            var cliHeader = RvaToFileOffset(reader, sectionTable, sectionCount, cliHeaderRva, 40u);
            // The flags word at offset 16 of the CLI header must carry the strong-name-signed bit.
            if (cliHeader < 0L || (ReadUInt32(reader, cliHeader + 16L) & StrongNameSignedFlag) == 0u)
                return false;

            // Offsets 32 and 36 of the CLI header give the signature's RVA and size. A zero RVA or
            // size maps to -1, which then fails the headersEnd check below.
            var signatureSize = ReadUInt32(reader, cliHeader + 36L);
            var signatureOffset = RvaToFileOffset(reader, sectionTable, sectionCount,
                ReadUInt32(reader, cliHeader + 32L), signatureSize);

            // The blob is a 12-byte header, whose length field at offset 8 counts the rest,
            // followed by a key blob. That key blob has two fixed type bytes, the RSA magic at 20,
            // the bit length at 24, the exponent at 28 and the modulus at 32.
            if (BitConverter.ToUInt32(publicKeyBlob, 8) != publicKeyBlob.Length - 12 || publicKeyBlob[12] != 6 ||
                publicKeyBlob[13] != 2 || BitConverter.ToUInt32(publicKeyBlob, 20) != RsaPublicKeyMagic)
                return false;

            var bitLength = BitConverter.ToUInt32(publicKeyBlob, 24);
            // For example, a 1024-bit key needs a 160-byte blob (32 + 128) and a 128-byte
            // signature, and that signature must lie after the header block.
            if (bitLength < 512u || bitLength > 16384u || bitLength % 8u != 0u ||
                publicKeyBlob.Length != 32u + bitLength / 8u || signatureSize != bitLength / 8u ||
                signatureOffset < headersEnd)
                return false;

            string hashName;
            HashAlgorithm hash;
            // The hash id at offset 4 picks the digest. 0 is treated as SHA-1, and any unknown id
            // fails.
            switch (BitConverter.ToUInt32(publicKeyBlob, 4))
            {
                case 0u:
                case CalgSha1:
                    hashName = "SHA1";
                    hash = SHA1.Create();
                    break;
                case CalgSha256:
                    hashName = "SHA256";
                    hash = SHA256.Create();
                    break;
                case CalgSha384:
                    hashName = "SHA384";
                    hash = SHA384.Create();
                    break;
                case CalgSha512:
                    hashName = "SHA512";
                    hash = SHA512.Create();
                    break;
                default:
                    return false;
            }

            byte[] digest;
            using (hash)
            {
                image.Position = 0L;
                var headers = ReadBytes(reader, checked((int)headersEnd));
                // Blanks the PE checksum and the certificate-table directory entry (index 4, 8
                // bytes), so their contents do not affect the digest.
                Array.Clear(headers, checked((int)optionalHeader + 64), 4);
                Array.Clear(headers, checked((int)optionalHeader + dataDirectoryOffset + 32), 8);
                hash.TransformBlock(headers, 0, headers.Length, headers, 0);

                var buffer = new byte[8192];
                // Sections are hashed in table order from their raw file ranges, and empty
                // sections add nothing.
                for (var i = 0; i < sectionCount; i++)
                {
                    var section = sectionTable + i * 40L;
                    long rawSize = ReadUInt32(reader, section + 16L);
                    long rawPointer = ReadUInt32(reader, section + 20L);
                    if (rawSize == 0L)
                        continue;

                    // A section's raw data must lie after the headers and wholly inside the file.
                    // The check is written as a subtraction so it cannot overflow.
                    if (rawPointer < headersEnd || rawPointer > image.Length - rawSize)
                        return false;

                    var sectionEnd = rawPointer + rawSize;
                    // The signature bytes are left out of the digest by hashing the section in two
                    // parts around them. A signature that crosses the section end fails.
                    if (signatureOffset >= rawPointer && signatureOffset < sectionEnd)
                    {
                        if (signatureOffset + signatureSize > sectionEnd)
                            return false;

                        HashRange(image, hash, buffer, rawPointer, signatureOffset - rawPointer);
                        HashRange(image, hash, buffer, signatureOffset + signatureSize,
                            sectionEnd - signatureOffset - signatureSize);
                    }
                    else
                    {
                        HashRange(image, hash, buffer, rawPointer, rawSize);
                    }
                }

                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                digest = hash.Hash;
            }

            image.Position = signatureOffset;
            var signature = ReadBytes(reader, checked((int)signatureSize));
            // Strong-name signatures and key blobs store their numbers little-endian, while
            // RSAParameters expects big-endian, hence the reversals.
            Array.Reverse(signature);

            var modulus = new byte[(int)(bitLength / 8u)];
            Buffer.BlockCopy(publicKeyBlob, 32, modulus, 0, modulus.Length);
            Array.Reverse(modulus);

            var exponent = new byte[4];
            Buffer.BlockCopy(publicKeyBlob, 28, exponent, 0, 4);
            Array.Reverse(exponent);

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
            deformatter.SetHashAlgorithm(hashName);
            // Verifies a PKCS#1 v1.5 signature over the digest, using the hash picked above.
            return deformatter.VerifySignature(digest, signature);
        }
        catch (IOException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps an RVA to a file offset through the first section whose raw data holds the whole range
    /// [rva, rva + size). For example, rva 0x2050 in a section at virtual address 0x2000 with raw
    /// pointer 0x400 gives 0x450. It returns -1 for a zero rva or size, when no section matches, or
    /// when the result would run past the stream end. Only the first matching section is tried.
    /// </summary>
    private static long RvaToFileOffset(BinaryReader reader, long sectionTable, int sectionCount, uint rva, uint size)
    {
        if (rva == 0u || size == 0u)
            return -1L;

        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long virtualAddress = ReadUInt32(reader, section + 12L);
            long rawSize = ReadUInt32(reader, section + 16L);
            // rawSize is a long, so rawSize - size can go negative instead of wrapping, which
            // rejects sections smaller than the range.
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
    /// Seeks before reading, so no helper depends on where the previous read left the stream.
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
    /// BinaryReader.ReadBytes returns a short array at end of stream. Turning that into
    /// EndOfStreamException, an IOException, lets VerifySignature report false.
    /// </summary>
    private static byte[] ReadBytes(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new EndOfStreamException();

        return bytes;
    }

    /// <summary>
    /// Feeds length bytes, starting at position, into the running hash in buffer-sized chunks, and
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
