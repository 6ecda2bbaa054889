/*
 * Checks that the blocking queue hands values between threads, and that the XBee frame parsers
 * read frames built from the library's own constants.
 */
using System.Collections.Generic;
using System.Threading;
using NorvoRo.XBee;
using NorvoRo.XBee.API;
using Xunit;

namespace NorvoRo.Tests
{
    public class SmallPiecesTests
    {
        [Fact]
        public void BlockingQueueWaitsForTheProducer()
        {
            var q = new _BlockingQueue<int>();
            var got = new List<int>();
            // Only the consumer thread writes got, and the test reads it again only after Join.
            var consumer = new Thread(() => { for (int i = 0; i < 3; i++) got.Add(q.Dequeue()); });
            consumer.Start();
            Thread.Sleep(50);
            Assert.Empty(got);   // Dequeue blocks on the empty queue
            q.Enqueue(7); q.Enqueue(8); q.Enqueue(9);
            // The bounded Join makes a queue that never releases fail the test rather than hang
            // it.
            Assert.True(consumer.Join(5000));
            Assert.Equal(new[] { 7, 8, 9 }, got);
        }

        [Fact]
        public void ApiConstantsMatchTheFrameParsers()
        {
            // 7E len(2) 88 frame 'M' 'Y' status value cks: an AT response carrying MY = 0x1234
            byte[] at = { XBeeAPI.API_MESS_DELIM, 0, 7, XBeeAPI.APIID_ATCOMM_RESP, 1, (byte)((ushort)ATCommands.MY >> 8), (byte)((ushort)ATCommands.MY & 0xFF), 0, 0x12, 0x34, 0 };
            var r = new XBeeATResponseEventArgs(at);
            Assert.Equal("MY", r.ATCommand);
            Assert.Equal(ATResponseStatus.OK, r.Status);
            Assert.Equal(new byte[] { 0x12, 0x34 }, r.Response);

            // A modem status frame consists of the delimiter, a length of 2, the API id, the
            // status byte and a zero checksum.
            byte[] modem = { XBeeAPI.API_MESS_DELIM, 0, 2, XBeeAPI.APIID_MODEM_STAT, (byte)ModemStatus.Associated, 0 };
            Assert.Equal(ModemStatus.Associated, new XBeeModemStatusEventArgs(modem).ModemStatus);
            Assert.Equal(ModemStatus.UNKNOWN, new XBeeModemStatusEventArgs(new byte[] { 0x7E, 0, 2, 0x8A, 2 }).ModemStatus);   // cut short
        }
    }
}
