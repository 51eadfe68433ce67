using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MDBHW.Stubs;
using MDBHW.V1;
using Xunit;

namespace MDBHW.Tests
{
    /// <summary>
    /// A handler on /dev/NAME, made by stubs/virtual-serial.sh, with the reader stand-in on
    /// /dev/NAME.reader; it keeps the handler's ShowMsg lines.
    /// </summary>
    public class Rig
    {
        public readonly MDBHandler Handler;
        public readonly MdbReader Reader;
        public readonly ConcurrentQueue<string> Msgs = new ConcurrentQueue<string>();

        public Rig(string name, MDBHandler handler)
        {
            Handler = handler;
            Reader = new MdbReader($"/dev/{name}.reader");
            Handler.ShowMsg += Msgs.Enqueue;
            Handler.Init($"/dev/{name}");
        }

        /// <summary>
        /// ReadyPay, then waits until the reader has acknowledged it; returns the mark before it.
        /// </summary>
        public int PayStart(decimal money)
        {
            int mark = Msgs.Count;
            Handler.ReadyPay(money);
            WaitMsg(mark, "Entry State:PayStart");
            return mark;
        }

        /// <summary>
        /// SendCMD, then waits until the reader's 00 is handed on.
        /// </summary>
        public void SendCMD(DataDto.EMDBCMD cmd, int money = 0)
        {
            int mark = Msgs.Count;
            Handler.SendCMD(cmd, money);
            WaitMsg(mark, "00-");
        }

        /// <summary>
        /// Waits until the handler has shown msg since the mark.
        /// </summary>
        public void WaitMsg(int mark, string msg, int seconds = 20) => Until(() => Msgs.Skip(mark).Contains(msg), seconds);

        public static void Until(Func<bool> done, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
