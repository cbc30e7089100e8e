/*
 * Writes encrypted containers from in-memory files and reads them back. The tests check contents,
 * the compression chosen per file, directory hashes, appended updates, header-only reads,
 * extensions and envelopes. The create helper builds a two-file tree whose data comes from the
 * hint passed to AddStream, write turns it into bytes, and readAll reopens those bytes with a
 * given key and collects each file by path. The failure cases expect a specific exception for a
 * wrong key, a missing key, a flipped byte and an unknown required extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container;
using Xunit;

namespace Obrabex.Sdx.Container.Tests
{
    public class ContainerTests
    {
        /// <summary>
        /// There are two distinct 32-byte keys, bytes 1 to 32 and bytes 2 to 33, so reading with
        /// OtherKey must fail on what Key protected.
        /// </summary>
        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly byte[] OtherKey = Enumerable.Range(2, 32).Select(i => (byte)i).ToArray();
        /// <summary>
        /// This is 4600 bytes of one repeated phrase, which compresses well. The phrase is also
        /// searched for in the output, to show that file data is not stored as plain text.
        /// </summary>
        static readonly byte[] Text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Quarterly report, page ", 200)));
        /// <summary>
        /// 100000 bytes from a Random seeded with 17, so the same on every run and hard to
        /// compress.
        /// </summary>
        static readonly byte[] Noise = noise(100000);
        /// <summary>
        /// New GUIDs on each run; the header-only and envelope tests compare against these values.
        /// </summary>
        static readonly SDXParameters Sdx = new SDXParameters(Guid.NewGuid(), Guid.NewGuid(), "localhost") { IsPersonal = true };

        static byte[] noise(int length)
        {
            var data = new byte[length];
            new Random(17).NextBytes(data);
            return data;
        }

        // A root with the directory "docs" holding "report.txt", and "noise.bin" beside it. The
        // random file grows when compressed, so the writer stores it again uncompressed.
        static IContainer create(CompressionAlgorithmId compression)
        {
            var container = ContainerFactory.Create();
            // The hint given to AddStream is the file's own byte array, and the writer gets the
            // data through this provider as a new memory stream.
            container.InfoProvider = new ContainerInfoProvider((node, si, hint) => new MemoryStream((byte[])hint));
            container.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(Key));
            container.SDXParameters = Sdx;
            container.MediaLabel = "Quarterly";
            container.CustomData = new byte[] { 1, 2, 3 };
            container.PacketData = new byte[] { 9, 8, 7 };
            // Every file stream uses SHA-256, the chosen compression, and AES-256 in CBC mode with
            // PKCS7 padding.
            container.DefaultContentsAlgorithm = new AlgorithmId(HashAlgorithmId.Sha256, compression,
                EncryptionAlgorithmId.Aes256CBC | EncryptionAlgorithmId.PKCS7Padding);

            var docs = container.Root.CreateSubdirectory("docs", null);
            docs.CreateFile("report.txt").AddStream(null, Text, container.DefaultContentsAlgorithm);
            container.Root.CreateFile("noise.bin").AddStream(null, Noise, container.DefaultContentsAlgorithm);
            return container;
        }

        static byte[] write(IContainer container)
        {
            using (var ms = new MemoryStream())
            {
                container.Write(null, ms, ContainerWriteOptions.None);
                return ms.ToArray();
            }
        }

        // Reads the container and every file's data, by path.
        static Dictionary<string, byte[]> readAll(byte[] data, byte[] key)
        {
            var container = ContainerFactory.Create();
            container.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(key));
            var result = new Dictionary<string, byte[]>();
            using (var input = new MemoryStream(data))
            {
                container.Read(input);
                foreach (var node in container.Root.EntriesRecursive.Where(n => n is IFileNode))
                {
                    // Each stream is opened over the same input, so it must be read to the end
                    // before the outer using block closes that input.
                    using (var s = node.FindStream().Open(input))
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        // The root's name comes out empty, so a top-level file is keyed
                        // "/noise.bin".
                        result[node.Parent.Name + "/" + node.Name] = ms.ToArray();
                    }
                }
            }
            return result;
        }

        [Theory]
        [InlineData(CompressionAlgorithmId.None)]
        [InlineData(CompressionAlgorithmId.GZip)]
        [InlineData(CompressionAlgorithmId.LZMA)]
        [InlineData(CompressionAlgorithmId.Deflate)]
        [InlineData(CompressionAlgorithmId.Brotli)]
        [InlineData(CompressionAlgorithmId.SnappyCompression)]
        public void WrittenFilesReadBackWithTheKey(CompressionAlgorithmId compression)
        {
            var data = write(create(compression));

            var files = readAll(data, Key);

            // Ordinal order sorts "/" before "d", which fixes the expected key order.
            Assert.Equal(new[] { "/noise.bin", "docs/report.txt" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(Text, files["docs/report.txt"]);
            Assert.Equal(Noise, files["/noise.bin"]);
            // "Quarterly report" repeats in the plain text but must not appear in the written
            // bytes; the media label alone is "Quarterly".
            Assert.True(data.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Quarterly report")) < 0);
        }

        [Fact]
        public void FilesReportTheirSizeAndCompressedStorage()
        {
            var container = ContainerFactory.Create();
            container.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(Key));
            container.Read(new MemoryStream(write(create(CompressionAlgorithmId.LZMA))));

            // The names were created in lower case, so these lookups expect case-insensitive
            // matching.
            var report = container.Root.FindChild("DOCS").ToDirectory().FindChild("Report.TXT").ToFile();
            var noiseFile = container.Root.FindChild("noise.bin").ToFile();
            Assert.Equal(Text.Length, report.LengthUncompressed);
            Assert.Equal(CompressionAlgorithmId.LZMA, report.FindStream().AlgorithmId.CompressionId);
            // LZMA shrinks the repeated text below its 4600 plain bytes.
            Assert.True(report.FindStream().LengthInStorage < Text.Length);
            // Compression made the random file bigger, so it was stored again without it.
            Assert.Equal(CompressionAlgorithmId.None, noiseFile.FindStream().AlgorithmId.CompressionId);
        }

        // As the mobile client seals a message: write the package, take its directory hash and
        // sizes, then write the plain file list it uploads.
        [Fact]
        public void SealedPackageGivesDirectoryHashAndPlainFileList()
        {
            var container = create(CompressionAlgorithmId.GZip);
            var package = new MemoryStream();
            container.Write(null, package, ContainerWriteOptions.HeaderOnly);
            // The hash is taken after the HeaderOnly write, from the state of the sending
            // container.
            var hash = container.CalculateDirectoryHash(HashAlgorithmId.SHA256);
            // Switching both algorithms to plain text lets the file list be read later by a
            // container with no key.
            container.DefaultContentsAlgorithm = AlgorithmId.PlainText;
            container.HeaderProtectionAlgorithm = AlgorithmId.PlainText;
            var fileList = new MemoryStream();
            container.Write(null, fileList, ContainerWriteOptions.IgnoreMacs);

            var received = ContainerFactory.Create();
            received.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(Key));
            received.Read(new MemoryStream(package.ToArray()));
            Assert.NotNull(hash);
            // The receiver's hash must equal the sender's, while a container that has read nothing
            // returns null.
            Assert.Equal(hash, received.CalculateDirectoryHash(HashAlgorithmId.SHA256));
            Assert.Null(ContainerFactory.Create().CalculateDirectoryHash(HashAlgorithmId.SHA256));

            var list = ContainerFactory.Create();
            list.Read(new MemoryStream(fileList.ToArray()));
            // The expected sizes are 4600 for the text and 100000 for the noise, in ascending
            // order.
            Assert.Equal(new long?[] { Text.Length, Noise.Length },
                list.Root.EntriesRecursive.Select(n => n.ToFile()?.LengthUncompressed).Where(l => l != null).OrderBy(l => l));
        }

        [Fact]
        public void UpdateAppendsChangesToTheContainer()
        {
            var stream = new MemoryStream();
            // The data is copied into an expandable MemoryStream because UpdateExisting writes
            // back into the same stream.
            stream.Write(write(create(CompressionAlgorithmId.GZip)));
            stream.Position = 0;
            var container = ContainerFactory.Create();
            container.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(Key));
            container.InfoProvider = new ContainerInfoProvider((node, si, hint) => new MemoryStream((byte[])hint));
            container.Read(stream);

            var docs = container.Root.FindChild("docs").ToWritable().ToDirectory();
            docs.CreateFile("added.txt").AddStream(null, Text, container.DefaultContentsAlgorithm);
            // The stream is rewound to the start before the update, as it was for the first read.
            stream.Position = 0;
            container.UpdateExisting(stream);

            var files = readAll(stream.ToArray(), Key);
            // Both original files must survive alongside the added one.
            Assert.Equal(new[] { "/noise.bin", "docs/added.txt", "docs/report.txt" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(Text, files["docs/added.txt"]);
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            var data = write(create(CompressionAlgorithmId.GZip));

            // A wrong key shows up as corruption, not as a missing key.
            Assert.Throws<ContainerCorruptedException>(() => readAll(data, OtherKey));
        }

        [Fact]
        public void ReadWithoutKeyAsksForOne()
        {
            var container = ContainerFactory.Create();

            // With no KeyRetrieval set, a full read fails by asking for a key.
            Assert.Throws<KeyNotAvailableException>(() => container.Read(new MemoryStream(write(create(CompressionAlgorithmId.GZip)))));
        }

        // Offsets: a byte of the plain header (the media label), a byte in the middle (the data of
        // the random file), and the last byte (the directory's integrity footer).
        [Theory]
        [InlineData(0.0, 20)]
        [InlineData(0.5, 0)]
        [InlineData(1.0, -1)]
        public void ChangedByteIsRefused(double fraction, int delta)
        {
            var data = write(create(CompressionAlgorithmId.None));
            // One bit is flipped with 0x10. For a 10001-byte output the three cases hit indices
            // 20, 5000 and 9999.
            data[(int)((data.Length - 1) * fraction) + delta] ^= 0x10;

            Assert.Throws<ContainerCorruptedException>(() => readAll(data, Key));
        }

        [Fact]
        public void HeaderOnlyReadGivesBackTheParameters()
        {
            var data = write(create(CompressionAlgorithmId.GZip));

            var container = ContainerFactory.Create();
            // A header-only read here uses no key and loads no nodes, hence NodeCount 0.
            container.Read(new MemoryStream(data), ContainerReadOptions.HeaderOnly);

            Assert.Equal(Sdx.MediaId, container.SDXParameters.MediaId);
            Assert.Equal(Sdx.OrganizationId, container.SDXParameters.OrganizationId);
            Assert.Equal("localhost", container.SDXParameters.ServerName);
            Assert.True(container.SDXParameters.IsPersonal);
            Assert.Equal("Quarterly", container.MediaLabel);
            // Only the first three bytes are compared, so the read-back data may be longer.
            Assert.Equal(new byte[] { 1, 2, 3 }, container.CustomData.Take(3));
            Assert.Equal(new byte[] { 9, 8, 7 }, container.PacketData.Take(3));
            Assert.Equal(0, container.NodeCount);
        }

        [Theory]
        [InlineData(ExtensionFlags.UnencryptedMetadata)]
        [InlineData(ExtensionFlags.Encrypted)]
        public void ExtensionsReachTheHandler(ExtensionFlags flags)
        {
            var container = create(CompressionAlgorithmId.GZip);
            // Extension type 7 holds the text compressed with Snappy, and the handler must receive
            // it uncompressed.
            container.AddExtension(7, Text, flags, CompressionAlgorithmId.SnappyCompression);
            var data = write(container);

            var seen = new List<(short, bool, byte[])>();
            var reader = ContainerFactory.Create();
            reader.KeyRetrieval = new ContainerKeyRetrieval(Secret.FromByteArray(Key));
            reader.ExtensionHandler = new ContainerExtensionHandler((c, th, type, encrypted, ext) =>
            {
                seen.Add((type, encrypted, ext));
                return true;
            });
            reader.Read(new MemoryStream(data));

            // Other extension types may also arrive, but exactly one of type 7 is expected.
            var e = Assert.Single(seen, s => s.Item1 == 7);
            Assert.Equal(flags == ExtensionFlags.Encrypted, e.Item2);
            Assert.Equal(Text, e.Item3);
        }

        [Fact]
        public void UnknownMustUnderstandExtensionIsRefused()
        {
            var container = create(CompressionAlgorithmId.None);
            // The reader has no handler for type 7, so MustUnderstand makes the read fail with a
            // format error.
            container.AddExtension(7, new byte[] { 1 }, ExtensionFlags.MustUnderstand, CompressionAlgorithmId.None);
            var data = write(container);

            Assert.Throws<UnsupportedContainerFormatException>(() => readAll(data, Key));
        }

        [Fact]
        public void EnvelopeGivesBackTheContainer()
        {
            var data = write(create(CompressionAlgorithmId.Deflate));
            var envelopeData = Enumerable.Range(0, 65).Select(i => (byte)i).ToArray();
            var envelope = new MemoryStream();
            // The envelope is wrapped with OtherKey, not with the container's key.
            ContainerFactory.WrapToEnvelope(new MemoryStream(data), envelopeData,
                EncryptionAlgorithmId.Aes256CBC | EncryptionAlgorithmId.PKCS7Padding, Secret.FromByteArray(OtherKey), envelope, null);

            var header = ContainerFactory.Create();
            header.Read(new MemoryStream(envelope.ToArray()), ContainerReadOptions.HeaderOnly);
            Assert.Equal(envelopeData, header.EnvelopeData);
            Assert.Equal(Sdx.MediaId, header.SDXParameters.MediaId);
            // A header-only read of the wrapped bytes works without the key, but a full read of
            // them is refused.
            Assert.Throws<UnsupportedContainerFormatException>(() => ContainerFactory.Create().Read(new MemoryStream(envelope.ToArray())));

            using (var opened = ContainerFactory.OpenEnvelope(Secret.FromByteArray(OtherKey), new MemoryStream(envelope.ToArray()), false))
            using (var ms = new MemoryStream())
            {
                opened.CopyTo(ms);
                // Opening the envelope with its key returns exactly the original container bytes.
                Assert.Equal(data, ms.ToArray());
            }
        }
    }
}
