using System.Linq;
using MDBHW.V1;
using Xunit;

namespace MDBHW.Tests
{
    public class MDBHandlerRig : Rig<MDBHandler>
    {
        public MDBHandlerRig() : base("ttyMDB0") { }
    }

    public class MDBHandlerTests : IClassFixture<MDBHandlerRig>
    {
        private readonly MDBHandlerRig rig;

        public MDBHandlerTests(MDBHandlerRig rig)
        {
            this.rig = rig;
        }

        [Fact]
        public void InitRestartsTheReader()
        {
            Assert.Contains("10", rig.Reader.Received);
            Assert.Contains("Entry State:Idle", rig.Msgs);
        }

        [Fact]
        public void ApprovedPaymentEndsInPayOver()
        {
            int payOver = 0;
            rig.Handler.PayOver += (s, e) => payOver++;
            int mark = rig.Msgs.Count, sent = rig.Reader.Received.Count;
            rig.Handler.ReadyPay(12.34m);
            rig.WaitMsg(mark, "Entry State:PayStart");
            Assert.Equal("13-00-04-D2-00-01", rig.Reader.Received.ElementAt(sent));
            rig.Reader.Customer("tap");
            rig.WaitMsg(mark, "Entry State:Idle");
            Assert.Equal(1, payOver);
            Assert.Equal("13-04", rig.Reader.Received.Last());
        }
    }
}
