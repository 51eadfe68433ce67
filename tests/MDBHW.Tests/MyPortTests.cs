using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using MDBHW.Stubs;
using MDBHW.V1;
using Xunit;

namespace MDBHW.Tests
{
    public class MyPortTests
    {
        [Fact]
        public void WritesReachTheReaderAndRepliesComeInOneBatch()
        {
            var reader = new MdbReader("/dev/ttyMDB2.reader");
            var port = new MyPort();
            var batches = new ConcurrentQueue<string>();
            port.DataReceived += (s, e) => batches.Enqueue(Encoding.ASCII.GetString(e.ToArray()));
            port.Init("/dev/ttyMDB2", 9600);
            port.ReceivedTimeThreshold = 1000;
            // MyPort opens the port on its background task
            Thread.Sleep(1000);
            port.Write(new byte[] { 0x10 });
            port.Write("\u0014\u0001");
            Rig.Until(() => batches.Count > 0);
            Assert.Equal(new[] { "10", "14-01" }, reader.Received);
            Assert.Equal("00\r\n00\r\n", batches.Single());
        }
    }

    public class DataDtoTests
    {
        [Fact]
        public void GetPriceWritesCentsHighByteFirst()
        {
            var data = new DataDto();
            Assert.Equal(new byte[] { 0x13, 0x00, 0x04, 0xD2, 0x00, 0x01 }, data.GetPrice(12.34m, out byte[] bs));
            Assert.Equal(new byte[] { 0x04, 0xD2 }, bs);
            // 12.349 still gives 1234 cents: the part below a cent is dropped, where rounding
            // would give 04-D3.
            data.GetPrice(12.349m, out bs);
            Assert.Equal(new byte[] { 0x04, 0xD2 }, bs);
        }
    }
}
