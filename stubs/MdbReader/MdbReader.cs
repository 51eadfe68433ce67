/*
 * Stand-in for the MDB cashless card reader behind its serial bridge (a device, not rebuilt). It
 * reads the bridge's commands from the reader end of a virtual serial port, splits them by their
 * lengths, prints each one and answers as the reader does, in ASCII lines ending in CR LF. It
 * powers up disabled. Customer plays the person at the reader while a vend request is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace MDBHW.Stubs
{
    public class MdbReader
    {
        private readonly SerialPort port;
        private readonly string autoAction;
        private bool enabled;
        private bool requestOpen;

        /// <summary>
        /// Each command received, in hex as BitConverter writes it, such as 13-00-04-D2-00-01.
        /// </summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Opens the reader end; with autoAction the customer does it 2 s after each acknowledged
        /// vend request.
        /// </summary>
        public MdbReader(string path, string autoAction = null)
        {
            this.autoAction = autoAction;
            port = new SerialPort(path, 9600);
            port.Open();
            Start(ReadCommands);
        }

        /// <summary>
        /// What the customer does at the reader: tap (approved), cancel, or leave (the reader gives
        /// up waiting for a card). Each closes the open vend request; with none open it does nothing.
        /// </summary>
        public void Customer(string action)
        {
            lock (port)
            {
                if (!requestOpen)
                {
                    return;
                }
                requestOpen = false;
                Console.WriteLine($"customer: {action}");
                switch (action)
                {
                    case "tap":
                        Reply("1005");
                        break;
                    case "cancel":
                        Reply("0606");
                        break;
                    case "leave":
                        Reply("1006");
                        Later("1004");
                        break;
                }
            }
        }

        private void ReadCommands()
        {
            var buf = new List<byte>();
            var piece = new byte[64];
            while (true)
            {
                int n = port.Read(piece, 0, piece.Length);
                buf.AddRange(piece.Take(n));
                int len;
                while (buf.Count > 0 && (len = Length(buf)) <= buf.Count)
                {
                    Handle(buf.GetRange(0, len).ToArray());
                    buf.RemoveRange(0, len);
                }
            }
        }

        private static int Length(List<byte> buf)
        {
            switch (buf[0])
            {
                case 0x11:
                    return 6;
                case 0x14:
                    return 2;
                case 0x13:
                    return buf.Count < 2 ? 2 : buf[1] == 0x00 ? 6 : buf[1] == 0x02 ? 4 : 2;
                default:
                    return 1;
            }
        }

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["10"] = "restart", ["11-00"] = "setup", ["11-01"] = "max/min price",
            ["14-00"] = "disable", ["14-01"] = "enable", ["14-02"] = "cancel reader",
            ["13-01"] = "vend cancel", ["13-02"] = "vend success", ["13-03"] = "vend failure",
            ["13-04"] = "session complete",
        };

        private void Handle(byte[] cmd)
        {
            string hex = BitConverter.ToString(cmd);
            string key = hex.Substring(0, Math.Min(5, hex.Length));
            Received.Enqueue(hex);
            lock (port)
            {
                Names.TryGetValue(key, out string what);
                if (key == "13-00")
                {
                    what = $"vend request {(cmd[2] << 8 | cmd[3]) / 100m}" + (enabled ? "" : ", refused");
                }
                Console.WriteLine($"reader got {hex.Replace('-', ' ')}: {what ?? "unknown"}");

                if (key == "10" || key == "14-01" || key == "14-00")
                {
                    enabled = key != "14-00";
                    Reply("00");
                }
                else if (key == "13-00" && !enabled)
                {
                    Reply("00", "1006");
                }
                else if (key == "13-00")
                {
                    Reply("00");
                    requestOpen = true;
                    if (autoAction != null)
                    {
                        Start(() => { Thread.Sleep(2000); Customer(autoAction); });
                    }
                }
                else if (key == "13-04")
                {
                    requestOpen = false;
                    Reply("00", "1007");
                }
                else if (key == "13-01" && requestOpen)
                {
                    requestOpen = false;
                    Reply("00");
                    Later("1006", "1004");
                }
                else
                {
                    Reply("00");
                }
            }
        }

        /// <summary>
        /// Writes the lines in one write.
        /// </summary>
        private void Reply(params string[] lines)
        {
            lock (port)
            {
                port.Write(string.Concat(lines.Select(l => l + "\r\n")));
            }
        }

        /// <summary>
        /// Writes each line 1.5 s after the one before, so that MyPort hands each on by itself.
        /// </summary>
        private void Later(params string[] lines)
        {
            Start(() =>
            {
                foreach (string line in lines)
                {
                    Thread.Sleep(1500);
                    Reply(line);
                }
            });
        }

        private static void Start(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }
}
