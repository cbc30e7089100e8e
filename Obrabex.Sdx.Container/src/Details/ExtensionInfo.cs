/*
 * Holds one extension record: its type code, flag bits, payload and compression algorithm, with
 * two properties that test the Encrypted and MustUnderstand bits.
 */
using System;
using Obrabex.Sdx.Container.Metadata;

namespace Obrabex.Sdx.Container.Details
{
    class ExtensionInfo
    {
        public short ExtensionType;
        public ExtensionFlags Flags;
        public byte[] Data;
        public CompressionAlgorithmId Compression;

        public bool IsEncrypted { get { return (Flags & ExtensionFlags.Encrypted) == ExtensionFlags.Encrypted; } }
        public bool MustUnderstand { get { return (Flags & ExtensionFlags.MustUnderstand) == ExtensionFlags.MustUnderstand; } }
    }
}
