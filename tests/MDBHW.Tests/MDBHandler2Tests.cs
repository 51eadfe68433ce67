using System.Linq;
using System.Threading;
using MDBHW.V1;
using Xunit;

namespace MDBHW.Tests
{
    public class MDBHandler2Rig : Rig
    {
        public MDBHandler2Rig() : base("ttyMDB1", new MDBHandler2())
        {
            // the acknowledgements of Init's commands are handed on before a test pays
            Until(() => Msgs.Contains("State:Idle"));
        }
    }

    public class MDBHandler2Tests : IClassFixture<MDBHandler2Rig>
    {
        private static readonly string[] StopPayCommands =
            { "13-01", "14-02", "13-02-00-01", "13-04", "13-01", "14-02", "13-02-00-01", "13-04" };

        private readonly MDBHandler2Rig rig;

        public MDBHandler2Tests(MDBHandler2Rig rig)
        {
            this.rig = rig;
        }

        [Fact]
        public void InitEnablesTheReaderOnce()
        {
            Rig.Until(() => rig.Reader.Received.Count >= 10);
            Assert.Equal(new[] { "14-01", "11-01-00-FF-00-01" }.Concat(StopPayCommands), rig.Reader.Received.Take(10));
            int sent = rig.Reader.Received.Count;
            // A second Init on the same handler must send no command at all.
            rig.Handler.Init("/dev/ttyMDB1");
            Thread.Sleep(1000);
            Assert.Equal(sent, rig.Reader.Received.Count);

            int payOver = 0;
            rig.Handler.PayOver += (s, e) => payOver++;
            int mark = rig.PayStart(1);
            rig.Reader.Customer("tap");
            rig.WaitMsg(mark, "Entry State:Idle");
            Assert.Equal(1, payOver);
        }

        [Fact]
        public void StopPayDuringAPaymentTakesANewOne()
        {
            int mark = rig.PayStart(1);
            int sent = rig.Reader.Received.Count;
            rig.Handler.StopPay();
            rig.Handler.ReadyPay(2);
            // Nine commands: the eight of StopPay, then the 2 yuan request, which is 200 cents or
            // 00-C8.
            Rig.Until(() => rig.Reader.Received.Count == sent + 9);
            Assert.Equal(StopPayCommands.Append("13-00-00-C8-00-01"), rig.Reader.Received.Skip(sent));
            // each StopPay's vend cancel ends in 1004-; the second leaves handler and reader idle
            rig.WaitMsg(mark, "1004-");
            mark = rig.Msgs.Count;
            rig.Handler.StopPay();
            rig.WaitMsg(mark, "1004-");
        }
    }
}
