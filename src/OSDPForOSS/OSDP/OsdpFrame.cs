using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    /// <summary>
    /// Command and reply codes, and the sub commands of our manufacturer specific command.
    /// </summary>
    public static class OsdpCode
    {
        public const byte Poll = 0x60;
        public const byte KeySet = 0x75;
        public const byte Mfg = 0x80;
        public const byte Ack = 0x40;
        public const byte Nak = 0x41;
        public const byte Raw = 0x50;

        public const byte MfgReaderConfiguration = 0x01;
        public const byte MfgWriteCard = 0x02;

        /// <summary>
        /// Key type of osdp_KEYSET: secure channel base key.
        /// </summary>
        public const byte SecureChannelBaseKey = 0x01;
    }

    /// <summary>
    /// One plain OSDP packet: SOM 0x53, ADDR (bit 0x80 set in replies), LEN (2 bytes LSB first, the
    /// whole packet), CTRL (bits 0-1 sequence number, bit 2 CRC), CMND/REPLY, DATA, CRC-16 LSB first.
    /// No security block.
    /// </summary>
    public class OsdpFrame
    {
        public const byte StartOfMessage = 0x53;
        public const byte ReplyFlag = 0x80;
        public const int MinimumLength = 8;
        public const int MaximumLength = 1024;
        private const byte CrcFlag = 0x04;
        private const byte SecurityBlockFlag = 0x08;

        /// <summary>
        /// Our vendor code, the first 3 bytes of osdp_MFG data.
        /// </summary>
        public static ReadOnlySpan<byte> VendorCode => new byte[] { 0x0A, 0x1D, 0x55 };

        public OsdpFrame(byte address, byte sequence, byte code, byte[] data = null)
        {
            if (sequence > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            Address = address;
            Sequence = sequence;
            Code = code;
            Data = data ?? Array.Empty<byte>();
        }

        /// <summary>
        /// The address byte as sent, with <see cref="ReplyFlag"/> in replies.
        /// </summary>
        public byte Address { get; }

        public byte Sequence { get; }

        public byte Code { get; }

        public byte[] Data { get; }

        public byte[] ToBytes()
        {
            var length = MinimumLength + Data.Length;
            if (length > MaximumLength)
            {
                throw new InvalidOperationException($"A packet of {length} bytes is too long");
            }

            var packet = new byte[length];
            packet[0] = StartOfMessage;
            packet[1] = Address;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)length);
            packet[4] = (byte)(CrcFlag | Sequence);
            packet[5] = Code;
            Data.CopyTo(packet, 6);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(length - 2), ComputeCrc(packet.AsSpan(0, length - 2)));
            return packet;
        }

        /// <summary>
        /// Throws FormatException for a bad SOM, length, control byte or CRC.
        /// </summary>
        public static OsdpFrame Parse(ReadOnlySpan<byte> packet)
        {
            if (packet.Length < MinimumLength || packet[0] != StartOfMessage)
            {
                throw new FormatException("Not an OSDP packet");
            }

            if (BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(2)) != packet.Length)
            {
                throw new FormatException("Bad OSDP packet length");
            }

            var control = packet[4];
            if ((control & (CrcFlag | SecurityBlockFlag)) != CrcFlag)
            {
                throw new FormatException("Only OSDP packets with CRC and without security block are supported");
            }

            if (BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(packet.Length - 2)) != ComputeCrc(packet.Slice(0, packet.Length - 2)))
            {
                throw new FormatException("Bad OSDP packet CRC");
            }

            return new OsdpFrame(packet[1], (byte)(control & 0x03), packet[5], packet.Slice(6, packet.Length - MinimumLength).ToArray());
        }

        /// <summary>
        /// Reads the next packet, skipping bytes up to a SOM; null when the stream ends before one.
        /// </summary>
        public static async Task<OsdpFrame> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            var header = new byte[4];
            do
            {
                if (await stream.ReadAsync(header.AsMemory(0, 1), cancellationToken) == 0)
                {
                    return null;
                }
            }
            while (header[0] != StartOfMessage);

            await stream.ReadExactlyAsync(header.AsMemory(1, 3), cancellationToken);
            var length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            if (length < MinimumLength || length > MaximumLength)
            {
                throw new FormatException($"Bad OSDP packet length {length}");
            }

            var packet = new byte[length];
            header.CopyTo(packet, 0);
            await stream.ReadExactlyAsync(packet.AsMemory(4), cancellationToken);
            return Parse(packet);
        }

        /// <summary>
        /// CRC-16/AUG-CCITT: polynomial 0x1021, initial value 0x1D0F, not reflected.
        /// </summary>
        public static ushort ComputeCrc(ReadOnlySpan<byte> bytes)
        {
            ushort crc = 0x1D0F;
            foreach (var b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }

        /// <summary>
        /// osdp_KEYSET data: key type SCBK, key length, key.
        /// </summary>
        public static byte[] CreateKeySetData(byte[] key)
        {
            var data = new byte[2 + key.Length];
            data[0] = OsdpCode.SecureChannelBaseKey;
            data[1] = (byte)key.Length;
            key.CopyTo(data, 2);
            return data;
        }

        /// <summary>
        /// osdp_MFG data, sub command 0x01: key length, key (hex-decoded), application id.
        /// </summary>
        public static byte[] CreateReaderConfigurationData(ReaderConfiguration configuration)
        {
            var key = string.IsNullOrEmpty(configuration.Key) ? Array.Empty<byte>() : configuration.Key.HexStringToByteArray();
            if (key.Length > byte.MaxValue)
            {
                throw new ArgumentException("The key is too long", nameof(configuration));
            }

            return CreateMfgData(OsdpCode.MfgReaderConfiguration, writer =>
            {
                writer.Write((byte)key.Length);
                writer.Write(key);
                writer.Write(configuration.ReversedApplicationId ?? Array.Empty<byte>());
            });
        }

        /// <summary>
        /// osdp_MFG data, sub command 0x02: card type, UInt16 number of OSS bytes, UInt16 info length,
        /// info, UInt16 data length, data (all LSB first).
        /// </summary>
        public static byte[] CreateWriteCardData(OssCardSpecification specification)
        {
            var info = specification.OssInfo ?? Array.Empty<byte>();
            var data = specification.OssData ?? Array.Empty<byte>();
            return CreateMfgData(OsdpCode.MfgWriteCard, writer =>
            {
                writer.Write((byte)specification.CardType);
                writer.Write((ushort)specification.NumberOfOssBytes);
                writer.Write(checked((ushort)info.Length));
                writer.Write(info);
                writer.Write(checked((ushort)data.Length));
                writer.Write(data);
            });
        }

        /// <summary>
        /// osdp_RAW data: reader number 0, format code 0 (not specified), UInt16 bit count, card data.
        /// </summary>
        public static byte[] CreateRawData(byte[] cardData)
        {
            var data = new byte[4 + cardData.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), checked((ushort)(cardData.Length * 8)));
            cardData.CopyTo(data, 4);
            return data;
        }

        private static byte[] CreateMfgData(byte subCommand, Action<BinaryWriter> writeParameters)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(VendorCode);
            writer.Write(subCommand);
            writeParameters(writer);
            writer.Flush();
            return stream.ToArray();
        }
    }
}
