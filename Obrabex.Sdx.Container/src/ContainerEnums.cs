/*
 * Declares the identifier and option enums used across the container: operation kinds and states
 * for progress reports, read and write flags, and encryption, extension and hash identifiers.
 */
using System;

namespace Obrabex.Sdx.Container
{
    /// <summary>
    /// An operation timee (see <see cref="ProgressInfo"/> structure).
    /// </summary>
    public enum ContainerOperation
    {
        /// <summary>
        /// Container is being read.
        /// </summary>
        Read,
        /// <summary>
        /// Container is being written.
        /// </summary>
        Write,
        /// <summary>
        /// Container is being updated without full rewrite.
        /// </summary>
        Update,
    }

    [Flags]
    public enum ContainerReadOptions
    {
        None = 0,
        /// <summary>
        /// Unencrypted header is only read and the rest of the container and it's sub-sections
        /// are not read or checked for validity.
        /// </summary>
        UnencryptedHeaderOnly = 0x01,
        HeaderOnly = UnencryptedHeaderOnly,
    }

    /// <summary>
    /// <see cref="Container"/> write options.
    /// </summary>
    [Flags]
    public enum ContainerWriteOptions
    {
        None = 0,
        /// <summary>
        /// Merges transaction with the <see cref="Container"/>
        /// </summary>
        MergeTransaction = 0x01,
        /// <summary>
        /// Streams are processed without storing data: bytes go to Stream.Null, offsets and lengths
        /// become -1, and compression and encryption are turned off while hashes are still
        /// produced.
        /// </summary>
        NoData = 0x04,
        /// <summary>
        /// Extra data is left out of directory entries: node extra bytes are skipped, and each
        /// stream's extra value is written as zero.
        /// </summary>
        NoExtra = 0x08,
        /// <summary>
        /// Force nodes, and stream to be written in alfabetical order.
        /// </summary>
        ConsistentOrder = 0x10,
        /// <summary>
        /// The spellings the mobile client writes with: HeaderOnly for the package it sends (merged,
        /// so that the directory hash and sizes can be read afterwards), IgnoreMacs for the file
        /// list it uploads (no stream data).
        /// </summary>
        HeaderOnly = MergeTransaction,
        IgnoreMacs = NoData,
    }

    /// <summary>
    /// State of operation (<see cref="ProgressInfo"/>).
    /// </summary>
    public enum ContainerOperationState
    {
        /// <summary>
        /// Operation is being started.
        /// </summary>
        Begin,
        /// <summary>
        /// Operation is in progress.
        /// </summary>
        InProgress,
        /// <summary>
        /// Operation is ending.
        /// </summary>
        End,
        /// <summary>
        /// Operation is being rewound (may occur in write when compression is unsuccessful).
        /// </summary>
        Rewind
    }

    /// <summary>
    /// Encryption algorithms.
    /// </summary>
    [Flags]
    public enum EncryptionAlgorithmId : byte
    {
        None = 0,
        /// <summary>
        /// The low four bits (AlgorithmMask) name the cipher and bits 4 and 5 (PaddingMask) the
        /// padding. So Aes256CBC | PKCS7Padding is 0x13, and masking with AlgorithmMask gives back
        /// Aes256CBC.
        /// </summary>
        Aes128CBC = 1,
        Aes192CBC = 2,
        Aes256CBC = 3,
        PKCS7Padding = 16,
        AlgorithmMask = 0x0F,
        PaddingMask = 0x30,
        /// <summary>
        /// The spellings policy code (DEM) uses. WithKeyred is a bit outside both masks, so the
        /// cipher code does not read it.
        /// </summary>
        PlainText = None,
        Aes128_1key = Aes128CBC | PKCS7Padding,
        Aes256_2key = Aes256CBC | PKCS7Padding,
        WithKeyred = 0x40
    }

    /// <summary>
    /// Extension flags.
    /// </summary>
    [Flags]
    public enum ExtensionFlags
    {
        None = 0,
        /// <summary>
        /// Extension data is encrypted.
        /// </summary>
        Encrypted = 1,
        /// <summary>
        /// Technology must understand contents of extension for correct operation and interoperability.
        /// </summary>
        MustUnderstand = 2,
        /// <summary>
        /// This extension may not have any data, however, SDX tools must evaluate this extension to
        /// be correctly saved. Usually this flag applies to key customization and similar elements.
        /// </summary>
        SaveWithNoData = 4,
        /// <summary>
        /// Metadata kept in the plain header; like every extension without Encrypted.
        /// </summary>
        UnencryptedMetadata = 8,
    };

    /// <summary>
    /// Hash algorithms.
    /// </summary>
    public enum HashAlgorithmId : byte
    {
        /// <summary>
        /// Stored as a byte. None is what the header writer sets for streams that have no hash.
        /// </summary>
        None = 0,
        Sha1 = 1,
        Sha256 = 2,
        Md5 = 3,
        /// <summary>
        /// Named by policy code for directory hashes; CalculateDirectoryHash computes Sha256 only.
        /// </summary>
        Sha512 = 4,
        SHA256 = Sha256,
    }
}
