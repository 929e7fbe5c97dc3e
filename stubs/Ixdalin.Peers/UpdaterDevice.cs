// Stand-in for the updater device: a card reader/writer speaking OSDP over TCP. It answers the
// service's commands, prints what it received and sends the cards presented to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.Peers
{
    /// <summary>
    /// A card written by the device, with the data file's header and door entries decoded.
    /// </summary>
    public record WrittenCard(byte[] Info, byte[] Data, int SiteId, DateTime Validity, IReadOnlyList<DoorInfo> Doors);

    /// <summary>
    /// An OSDP peripheral on a TCP end point, serving one connection at a time.
    /// </summary>
    public class UpdaterDevice
    {
        private const byte NakCommandLength = 0x02;
        private const byte NakUnknownCommand = 0x03;

        private readonly IPEndPoint _endPoint;
        private readonly TextWriter _output;
        private readonly ConcurrentQueue<byte[]> _presentedCards = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<byte[]> _receivedKeys = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<WrittenCard> _writtenCards = new ConcurrentQueue<WrittenCard>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private TcpListener _listener;
        private Task _acceptLoop;

        public UpdaterDevice(IPEndPoint endPoint, TextWriter output)
        {
            _endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _output = TextWriter.Synchronized(output ?? throw new ArgumentNullException(nameof(output)));
        }

        /// <summary>
        /// The bound port, once started.
        /// </summary>
        public int Port { get; private set; }

        public IReadOnlyCollection<byte[]> ReceivedKeys => _receivedKeys;

        public IReadOnlyCollection<WrittenCard> WrittenCards => _writtenCards;

        /// <summary>
        /// Starts listening; connections are served in the background.
        /// </summary>
        public Task StartAsync()
        {
            _listener = new TcpListener(_endPoint);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _output.WriteLine($"updater device listening on {_listener.LocalEndpoint}");
            _acceptLoop = Task.Run(() => AcceptAsync(_cancellation.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            _cancellation.Cancel();
            _listener?.Stop();
            if (_acceptLoop != null)
            {
                await _acceptLoop;
            }
        }

        /// <summary>
        /// Queues a card's code data; the next poll is answered with it.
        /// </summary>
        public void PresentCard(string codeDataHex)
        {
            try
            {
                _presentedCards.Enqueue(Convert.FromHexString(codeDataHex));
            }
            catch (FormatException)
            {
                _output.WriteLine($"not a hex string: {codeDataHex}");
            }
        }

        private async Task AcceptAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var client = await _listener.AcceptTcpClientAsync(cancellationToken);
                    _output.WriteLine($"connected: {client.Client.RemoteEndPoint}");
                    await ServeAsync(client.GetStream(), cancellationToken);
                    _output.WriteLine("disconnected");
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _output.WriteLine($"disconnected: {ex.Message}");
                }
            }
        }

        private async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
        {
            OsdpFrame command;
            while ((command = await OsdpFrame.ReadAsync(stream, cancellationToken)) != null)
            {
                byte code;
                byte[] data = null;
                try
                {
                    (code, data) = Answer(command);
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException || ex is EndOfStreamException)
                {
                    _output.WriteLine($"malformed command 0x{command.Code:X2}: {ex.Message}");
                    (code, data) = (OsdpCode.Nak, new[] { NakCommandLength });
                }

                var reply = new OsdpFrame((byte)(command.Address | OsdpFrame.ReplyFlag), command.Sequence, code, data);
                await stream.WriteAsync(reply.ToBytes(), cancellationToken);
            }
        }

        private (byte Code, byte[] Data) Answer(OsdpFrame command)
        {
            var data = command.Data;
            switch (command.Code)
            {
                case OsdpCode.Poll:
                    if (!_presentedCards.TryDequeue(out var card))
                    {
                        return (OsdpCode.Ack, null);
                    }

                    _output.WriteLine($"card presented: {Convert.ToHexString(card)}");
                    return (OsdpCode.Raw, OsdpFrame.CreateRawData(card));

                case OsdpCode.KeySet when data.Length >= 2 && data[0] == OsdpCode.SecureChannelBaseKey && data.Length == 2 + data[1]:
                    var key = data[2..];
                    _receivedKeys.Enqueue(key);
                    _output.WriteLine($"key set: {Convert.ToHexString(key)}");
                    return (OsdpCode.Ack, null);

                case OsdpCode.Mfg when data.Length >= 4 && data.AsSpan(0, 3).SequenceEqual(OsdpFrame.VendorCode):
                    using (var reader = new BinaryReader(new MemoryStream(data, 4, data.Length - 4)))
                    {
                        return data[3] switch
                        {
                            OsdpCode.MfgReaderConfiguration => ReadConfiguration(reader),
                            OsdpCode.MfgWriteCard => WriteCard(reader),
                            _ => (OsdpCode.Nak, new[] { NakUnknownCommand }),
                        };
                    }

                default:
                    return (OsdpCode.Nak, new[] { NakUnknownCommand });
            }
        }

        private (byte, byte[]) ReadConfiguration(BinaryReader reader)
        {
            var key = ReadExactly(reader, reader.ReadByte());
            var applicationId = ReadExactly(reader, (int)(reader.BaseStream.Length - reader.BaseStream.Position));
            _output.WriteLine($"configuration: key {Convert.ToHexString(key)} application id {Convert.ToHexString(applicationId)}");
            return (OsdpCode.Ack, null);
        }

        private (byte, byte[]) WriteCard(BinaryReader reader)
        {
            reader.ReadByte();      // card type
            reader.ReadUInt16();    // number of OSS bytes
            var info = ReadExactly(reader, reader.ReadUInt16());
            var data = ReadExactly(reader, reader.ReadUInt16());
            var card = DecodeDataFile(info, data);
            _writtenCards.Enqueue(card);
            _output.WriteLine($"card written: info {Convert.ToHexString(info)} data {Convert.ToHexString(data)}");
            var doors = card.Doors.Select(d => $"{d.DoorOrGroupId}{(d.IsDoorGroup ? "g" : "")}{(d.ToggleDoor ? "t" : "")}" +
                $"{(d.UnlockTime == UnlockTime.Extended ? "e" : "")}@{d.DayTimeSchedule}");
            _output.WriteLine($"site {card.SiteId} valid until {card.Validity.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)} " +
                $"doors {string.Join(", ", doors)}");
            return (OsdpCode.Ack, null);
        }

        /// <summary>
        /// Decodes the data file layout of <see cref="MifareCardData"/>: the header and the door
        /// entries; the schedule blocks are skipped.
        /// </summary>
        private static WrittenCard DecodeDataFile(byte[] info, byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            var validity = DateTime.UnixEpoch.AddSeconds(reader.ReadUInt32());
            var siteId = reader.ReadUInt16();
            int schedules = reader.ReadByte(), weekModels = reader.ReadByte(), periods = reader.ReadByte(), doorCount = reader.ReadByte();
            ReadExactly(reader, schedules * weekModels * (1 + 4 * periods));
            var doors = new List<DoorInfo>();
            for (var i = 0; i < doorCount; i++)
            {
                var id = reader.ReadUInt16();
                var flags = reader.ReadByte();
                doors.Add(new DoorInfo
                {
                    DoorOrGroupId = id,
                    IsDoorGroup = (flags & 0x01) != 0,
                    ToggleDoor = (flags & 0x02) != 0,
                    UnlockTime = (flags & 0x04) != 0 ? UnlockTime.Extended : UnlockTime.Standard,
                    DayTimeSchedule = (byte)(flags >> 4),
                });
            }

            return new WrittenCard(info, data, siteId, validity, doors);
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            return bytes.Length == count ? bytes : throw new EndOfStreamException("The command data is too short");
        }
    }
}
