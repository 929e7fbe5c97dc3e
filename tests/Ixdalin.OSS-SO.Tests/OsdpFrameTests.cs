using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.Notifications;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Ixdalin.Peers;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    public class OsdpFrameTests
    {
        [Fact]
        public void CrcIsAugCcitt()
        {
            Assert.Equal(0xE5CC, OsdpFrame.ComputeCrc(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public async Task FrameRoundTrips()
        {
            var bytes = new OsdpFrame(0x81, 2, OsdpCode.Raw, new byte[] { 0, 0, 16, 0, 0xAB, 0xCD }).ToBytes();
            var crc = OsdpFrame.ComputeCrc(bytes.AsSpan(0, 12));
            Assert.Equal(new byte[] { 0x53, 0x81, 14, 0, 0x06, 0x50, 0, 0, 16, 0, 0xAB, 0xCD, (byte)crc, (byte)(crc >> 8) }, bytes);

            // Leading garbage is skipped up to the SOM.
            var frame = await OsdpFrame.ReadAsync(new MemoryStream(new byte[] { 0xFF, 0x00 }.Concat(bytes).ToArray()), CancellationToken.None);
            Assert.Equal((0x81, 2, OsdpCode.Raw), (frame.Address, frame.Sequence, frame.Code));
            Assert.Equal(new byte[] { 0, 0, 16, 0, 0xAB, 0xCD }, frame.Data);
        }

        [Theory]
        [InlineData(0)]     // SOM
        [InlineData(2)]     // length
        [InlineData(10)]    // data, so the CRC no longer matches
        [InlineData(13)]    // CRC
        public void CorruptFrameIsRejected(int index)
        {
            var bytes = new OsdpFrame(0x01, 1, OsdpCode.Poll, new byte[] { 1, 2, 3, 4, 5, 6 }).ToBytes();
            bytes[index] ^= 0x01;
            Assert.Throws<FormatException>(() => OsdpFrame.Parse(bytes));
        }
    }

    public class OsdpReaderTests
    {
        private class KeySetHandler : INotificationHandler<ReaderSecureChannelKeySet>
        {
            public TaskCompletionSource<IPEndPoint> EndPoint { get; } = new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Task Handle(ReaderSecureChannelKeySet notification, CancellationToken cancellationToken)
            {
                EndPoint.TrySetResult(notification.EndPoint);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Writes card "0A0B" with site 7 and door 5 (toggle, schedule 1); nothing for other cards.
        /// </summary>
        private class CardEvaluation : ICardEvaluationService
        {
            public ConcurrentQueue<string> CodeData { get; } = new ConcurrentQueue<string>();

            public Task<OssCardSpecification> GetCardSpecificationAsync(string codeData)
            {
                CodeData.Enqueue(codeData);
                var door = new DoorInfo { DoorOrGroupId = 5, ToggleDoor = true, DayTimeSchedule = 1 };
                var card = new MifareCardData
                {
                    InfoFileData = new MifareInfoFile { CredentialId = new byte[] { 0x0A, 0x0B } },
                    DataFile = new MifareDataFile { SiteId = 7, Validity = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), DoorInfos = new() { door } },
                };
                return Task.FromResult(codeData != "0A0B" ? null : new OssCardSpecification
                {
                    NumberOfOssBytes = 288, OssInfo = card.GetAdjustedInfoFileData(), OssData = card.GetAdjustedDataFileData(288),
                });
            }
        }

        [Fact]
        public async Task ReaderSetsKeyAndWritesEvaluatedCards()
        {
            var device = new UpdaterDevice(new IPEndPoint(IPAddress.Loopback, 0), TextWriter.Null);
            await device.StartAsync();
            var handler = new KeySetHandler();
            var evaluation = new CardEvaluation();
            var builder = new ContainerBuilder();
            builder.RegisterModule<OsdpModule>();
            builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
            builder.RegisterInstance<ICardEvaluationService>(evaluation);
            builder.RegisterInstance<INotificationHandler<ReaderSecureChannelKeySet>>(handler);
            builder.RegisterType<Mediator>().As<IMediator>();
            builder.Register<ServiceFactory>(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return t => context.Resolve(t);
            });
            await using var container = builder.Build();

            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var endPoint = new IPEndPoint(IPAddress.Loopback, device.Port);
            await using (var reader = container.Resolve<IOsdpReaderFactory>().Create(new ReaderConnectionContext(endPoint, 9600, 1, false, key)))
            {
                reader.StartConnection();
                Assert.Equal(endPoint, await handler.EndPoint.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Equal(key, Assert.Single(device.ReceivedKeys));

                device.PresentCard("DEAD");
                device.PresentCard("0A0B");
                for (var i = 0; i < 100 && device.WrittenCards.Count == 0; i++)
                {
                    await Task.Delay(100);
                }
            }

            await device.StopAsync();
            Assert.Equal(new[] { "DEAD", "0A0B" }, evaluation.CodeData);
            var written = Assert.Single(device.WrittenCards);
            Assert.Equal((7, new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc)), (written.SiteId, written.Validity));
            var door = Assert.Single(written.Doors);
            Assert.Equal((5, true, false, 1), (door.DoorOrGroupId, door.ToggleDoor, door.IsDoorGroup, door.DayTimeSchedule));
        }
    }
}
