using System.Linq;
using System.Text;
using System.Threading;
using MDBHW.V1;
using Xunit;

namespace MDBHW.Tests
{
    public class MDBHandlerRig : Rig
    {
        public MDBHandlerRig() : base("ttyMDB0", new MDBHandler()) { }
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
            int sent = rig.Reader.Received.Count;
            int mark = rig.PayStart(12.34m);
            // 12.34 yuan is 1234 cents, 0x04D2, sent high byte first.
            Assert.Equal("13-00-04-D2-00-01", rig.Reader.Received.ElementAt(sent));
            rig.Reader.Customer("tap");
            rig.WaitMsg(mark, "Entry State:Idle");
            Assert.Equal(1, payOver);
            // Once the handler shows Idle, its last command is session complete, which the reader
            // answers with 00 and 1007.
            Assert.Equal("13-04", rig.Reader.Received.Last());
        }

        [Fact]
        public void RefusedPaymentRaisesReadyPayErro()
        {
            int erro = 0;
            rig.Handler.ReadyPayErro += (s, e) => erro++;
            rig.SendCMD(DataDto.EMDBCMD.禁止刷卡);
            int mark = rig.Msgs.Count;
            rig.Handler.ReadyPay(1);
            rig.WaitMsg(mark, "Entry State:Idle");
            Assert.Equal(1, erro);
            rig.SendCMD(DataDto.EMDBCMD.使能刷卡);
        }

        [Fact]
        public void ReaderGivingUpTimesOut()
        {
            int mark = rig.PayStart(1);
            // The reader answers leave with 1006, then 1004 1.5 s later; ReadyPay falls between
            // them, while the handler is in TimeOut, and is turned away.
            rig.Reader.Customer("leave");
            rig.WaitMsg(mark, "Entry State:TimeOut");
            rig.Handler.ReadyPay(1);
            Assert.Contains(" MDB Not in the normal condition TimeOut Not a payment", rig.Msgs);
            rig.WaitMsg(mark, "Entry State:Idle");
        }

        [Fact]
        public void CustomerCancelRestartsTheReaderAfter30Seconds()
        {
            int mark = rig.PayStart(1);
            int sent = rig.Reader.Received.Count;
            rig.Reader.Customer("cancel");
            rig.WaitMsg(mark, "Entry State:Cancel");
            // The 45 s limit leaves room for a wait of about 30 s, which the default 20 s would
            // not; the first command after the cancel must be restart.
            rig.WaitMsg(mark, "30秒重启", 45);
            Assert.Equal("10", rig.Reader.Received.ElementAt(sent));
            rig.WaitMsg(mark, "Entry State:Idle");
        }

        [Fact]
        public void StopPay()
        {
            int mark = rig.Msgs.Count, sent = rig.Reader.Received.Count;
            // Stopped before the reader's 00 arrives, the payment ends at once and sends nothing
            // more; the reader records only the vend request.
            rig.Handler.ReadyPay(1);
            rig.Handler.StopPay();
            Assert.Equal("Entry State:Idle", rig.Msgs.Last());
            rig.WaitMsg(mark, "00-");
            Assert.Equal(sent + 1, rig.Reader.Received.Count);

            mark = rig.PayStart(1);
            // Stopped after PayStart, the handler sends vend cancel, and the reader's delayed 1006
            // and 1004 take it through TimeOut to Idle.
            rig.Handler.StopPay();
            rig.WaitMsg(mark, "Entry State:TimeOut");
            Assert.Equal("13-01", rig.Reader.Received.Last());
            rig.WaitMsg(mark, "Entry State:Idle");
        }

        [Fact]
        public void SendCMDPaysInCents()
        {
            rig.SendCMD(DataDto.EMDBCMD.发起付款, 250);
            Assert.Equal("13-00-00-FA-00-01", rig.Reader.Received.Last());
        }

        [Fact]
        public void SetDelayHandsOnATapOfItsOwn()
        {
            // With a 200 ms delay and the tap 500 ms after ReadyPay, the reader's 1005 reaches the
            // handler apart from the earlier 00; the delay is set to 1000 at the end for later
            // tests on the shared Rig.
            rig.Handler.SetDelay(200);
            int mark = rig.Msgs.Count;
            rig.Handler.ReadyPay(1);
            Thread.Sleep(500);
            rig.Reader.Customer("tap");
            rig.WaitMsg(mark, "Entry State:PaySuccess");
            rig.WaitMsg(mark, "Entry State:Idle");
            rig.Handler.SetDelay(1000);
        }
    }

    public class MDBHandlerRulesTests
    {
        private class Probe : MDBHandler
        {
            /// <summary>
            /// Sets the state directly and runs the handler's own receive method with no port; each
            /// - stands for CR LF, so 01-1006- is two lines in one batch.
            /// </summary>
            public EMDBState Step(EMDBState from, string replies)
            {
                state = from;
                Port_DataReceived(this, Encoding.ASCII.GetBytes(replies.Replace("-", "\r\n")).ToList());
                return state;
            }
        }

        [Fact]
        public void PreparePayTakesOneWholeReply()
        {
            var handler = new Probe();
            int erro = 0;
            handler.ReadyPayErro += (s, e) => erro++;
            // A lone acknowledgement moves PreparePay to PayStart, but 1006 after it in the same
            // batch ends the payment with ReadyPayErro.
            Assert.Equal(EMDBState.Idle, handler.Step(EMDBState.PreparePay, "01-1006-"));
            Assert.Equal(1, erro);
            Assert.Equal(EMDBState.PayStart, handler.Step(EMDBState.PreparePay, "01-"));
            Assert.Equal(EMDBState.PreparePay, handler.Step(EMDBState.PreparePay, "00-00-"));
            Assert.Equal(EMDBState.PreparePay, handler.Step(EMDBState.PreparePay, "1005-"));
        }

        [Fact]
        public void RepliesThatEndAPayment()
        {
            var handler = new Probe();
            Assert.Equal(EMDBState.Idle, handler.Step(EMDBState.TimeOut, "1004-"));
            Assert.Equal(EMDBState.Idle, handler.Step(EMDBState.Cancel, "1004-"));
            Assert.Equal(EMDBState.Cancel, handler.Step(EMDBState.Cancel, "1006-"));
            Assert.Equal(EMDBState.Idle, handler.Step(EMDBState.PaySuccess, "01-1007-"));
        }
    }
}
