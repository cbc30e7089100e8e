/*
 * Reads and writes the fixed 256-byte plaintext header at the start of a container. The header
 * holds a 64-byte media label, two 16-byte GUIDs, a 64-byte server name, a personal flag byte and
 * 16 custom bytes, then a one-byte kind and a 78-byte tail. The kind decides how the tail is read:
 * 'E' parses an envelope record, 'P' keeps raw packet bytes, and any other value skips the tail.
 * Write emits the same sequence and prefers the envelope over packet data when both are set, so
 * 177 + 1 + 78 bytes always make up SerializedLength.
 */
using System;
using System.IO;

using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.

    // Structure of the plaintext leading section of a Container
    internal class ContainerUnencryptedHeader
    {
        /// <summary>
        /// The fields take 64 + 16 + 16 + 64 + 1 + 16 = 177 bytes, followed by the kind byte and a
        /// 78-byte tail.
        /// </summary>
        public const int SerializedLength = 256;

        // Tags
        public string MediaLabel;
        public Guid MediaId;
        public Guid OrganizationId;
        public string ServerName;
        public bool IsPersonal;

        private byte[] _customData;

        private EnvelopeReserved _env;
        public EnvelopeReserved Envelope
        {
            get { return _env; }
            set { _env = value; }
        }

        private byte[] _packetData;
        public byte[] PacketData
        {
            get
            {
                if (_packetData == null)
                    return null;

                // Returns a copy, so callers cannot change the stored bytes through the array they
                // get back.
                return (byte[])_packetData.Clone();
            }

            set
            {
                if (value == null)
                {
                    _packetData = null;
                    return;
                }

                if (value.Length > 78)
                    throw new ArgumentOutOfRangeException("value", "Packet data cannot exceed 78 bytes");

                // Always stores exactly 78 bytes. A 10-byte value fills bytes 0-9 and leaves bytes
                // 10-77 zero, so Write can emit the tail without a length check.
                _packetData = new byte[78];
                Buffer.BlockCopy(value, 0, _packetData, 0, Math.Min(78, value.Length));
            }
        }

        public byte[] CustomData
        {
            get
            {
                // Always hands out 16 bytes; when nothing has been set, the result is all zeros.
                var buf = new byte[16];

                if (_customData != null)
                    for (var i = 0; i < 16; i++)
                        buf[i] = _customData[i];

                return buf;
            }

            set
            {
                // The array is allocated before the null check, so assigning null leaves 16 zero
                // bytes rather than null.
                _customData = new byte[16];

                if (value == null)
                    return;

                if (value.Length > 16)
                    throw new ArgumentOutOfRangeException("value", "Custom data cannot exceed 16 bytes");

                for (var i = 0; i < Math.Min(16, value.Length); i++)
                    _customData[i] = value[i];
            }
        }

        // Tries to read the first block of an SDX container and parses it.
        public static ContainerUnencryptedHeader Read(Stream input)
        {
            var result = new ContainerUnencryptedHeader();

            result.MediaLabel = Util.ByteArrayToString(Util.ReadBytes(input, 64));
            result.MediaId = new Guid(Util.ReadBytes(input, 16));
            result.OrganizationId = new Guid(Util.ReadBytes(input, 16));
            result.ServerName = Util.ByteArrayToString(Util.ReadBytes(input, 64));
            result.IsPersonal = (Util.ReadByte(input) != 0);
            result._customData = Util.ReadBytes(input, 16);

            // The kind byte sits at offset 177, right after the custom data.
            var kind = (char) Util.ReadByte(input);
            if (kind == 'E')
            {
                // The envelope fields take 1 + 1 + 2 + 8 + 1 + 65 = 78 bytes, the same size as the
                // packet tail.
                result._env = new EnvelopeReserved();
                result._env.EncryptionId = (EncryptionAlgorithmId)Util.ReadByte(input);
                result._env.SectorSizePower2 = Util.ReadByte(input);
                result._env.LastSectorSize = Util.ReadUInt16(input);
                result._env.SectorCount = Util.ReadInt64(input);
                result._env.OriginalChunkType = (ChunkType)Util.ReadByte(input);
                result._env.EnvelopeData = Util.ReadBytes(input, 65);
            }
            else if (kind == 'P')
                result._packetData = Util.ReadBytes(input, 78);
            else
                Util.ReadBytes(input, 78);

            return result;
        }

        // Writes the plaintext 256-byte header to 'output'.
        public void Write(Stream output)
        {
            Util.Write(output, Util.StringToByteArray(MediaLabel, 64));
            Util.Write(output, MediaId.ToByteArray());
            Util.Write(output, OrganizationId.ToByteArray());
            Util.Write(output, Util.StringToByteArray(ServerName, 64));
            Util.Write(output, (byte)(IsPersonal ? 1 : 0));
            Util.Write(output, _customData != null ? _customData : new byte[16]);

            // An envelope wins over packet data; only one tail is written.
            if (_env != null)
            {
                Util.Write(output, (byte)'E');
                Util.Write(output, (byte)_env.EncryptionId);
                Util.Write(output, _env.SectorSizePower2);
                Util.Write(output, _env.LastSectorSize);
                Util.Write(output, _env.SectorCount);
                Util.Write(output, (byte)_env.OriginalChunkType);
                Util.Write(output, _env.EnvelopeData != null ? _env.EnvelopeData : new byte[65]);
            }
            else if (_packetData != null)
            {
                Util.Write(output, (byte)'P');
                Util.Write(output, _packetData);
            }
            else
                Util.Write(output, new byte[79]);
        }
    }
}
