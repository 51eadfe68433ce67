/*
 * Wraps a SerialPort so that bytes arriving in pieces are regrouped into one reply and raised
 * through DataReceived. The SerialPort event queues each piece and signals an AutoResetEvent. A
 * long-running task waits on that event, sleeps for ReceivedTimeThreshold to let the rest arrive,
 * then joins everything queued into one list. A second task keeps the port open, retrying whenever
 * it is closed and its name is listed. One of the Init overloads must be called before Write or
 * any data can flow.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MDBHW.V1
{
    /// <summary>
    /// 串口类
    /// </summary>
    public class MyPort
    {
// 包队列
        private Queue<byte[]> q = new Queue<byte[]>();
        /// <summary>
        /// 包响应
        /// </summary>
        private AutoResetEvent flag = new AutoResetEvent(false);

        private SerialPort port;

        /// <summary>
        /// 初始化串口
        /// </summary>
        /// <param name="port"></param>
        public void Init(SerialPort port)
        {
            this.port = port;
            Init();
        }

        /// <summary>
        /// 初始化串口
        /// </summary>
        /// <param name="com"></param>
        /// <param name="baund"></param>
        public void Init(string com,int baund)
        {
            // The port is not opened here; the background task opens it, so writes right after
            // Init may find it still closed.
            port = new SerialPort(com, baund);
            Init();
        }

        /// <summary>
        /// 串口数据接收事件
        /// </summary>
        public event EventHandler<List<byte>> DataReceived;

        /// <summary>
        /// 数据接收阀值，收到数据后等待该时长再统一转发，单位为ms
        /// </summary>
        public int ReceivedTimeThreshold { get; set; }

        /// <summary>
        /// 进行初始化
        /// </summary>
        private void Init()
        {
            port.DataReceived += Port_DataReceived;
            // Checks every 5 seconds while the port is open. When it is closed, the task waits 5
            // seconds if the name is not among the system's ports; otherwise it tries Open,
            // ignores any exception and tries again after 1 second.
            new Task(() => {
                while (true)
                {
                    if (port.IsOpen)
                    {
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        var ports = SerialPort.GetPortNames();
                        //串口是否支持
                        if (!ports.Any(o => o.Equals(port.PortName, StringComparison.OrdinalIgnoreCase)))
                        {
                            Thread.Sleep(5000);
                            continue;
                        }

                        try
                        {
                            port.Open();
                        }
                        catch (Exception)
                        {
                        }
                        Thread.Sleep(1000);
                    }

                }
            }).Start();

            new Task(DataSegmentServer).Start();
        }

        /// <summary>
        /// 写入字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="e"></param>
        public void Write(string str, Encoding e = null)
        {
            if (e == null)
            {
                e = Encoding.UTF8;
            }

            Write(e.GetBytes(str));
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="bufs"></param>
        public void Write(byte[] bufs)
        {
            Write(bufs, 0, bufs.Length);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="bufs"></param>
        /// <param name="offset"></param>
        /// <param name="len"></param>
        public void Write(byte[] bufs, int offset, int len)
        {
            // Writes are dropped without error while the port is closed.
            if (port.IsOpen)
            {
                port.Write(bufs, offset, len);
            }
        }

        /// <summary>
        /// 数据接收转发器
        /// </summary>
        private void DataSegmentServer()
        {
            while (true)
            {
                //等待数据到达缓冲区
                flag.WaitOne();

                //触发delay，用来在接收到一批数据后延时，等待本批数据接收完成
                Thread.Sleep(ReceivedTimeThreshold);

                // The count is taken once after the delay. Pieces that arrive while HandlerData
                // runs stay queued and, since each arrival sets the event again, go out in the
                // next batch. The event can also be set for pieces already taken; the queue is
                // then empty here and the pass is skipped.
                int newSize = q.Count;

                if (newSize == 0)
                {
                    continue;
                }

                HandlerData(newSize);
            }
        }

        /// <summary>
        /// 包分离处理
        /// </summary>
        /// <param name="count"></param>
        private void HandlerData(int count)
        {
            List<byte> datas = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                lock (q) datas.AddRange(q.Dequeue());
            }
            DataReceived?.Invoke(this, datas);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads whatever is buffered at that moment, on the SerialPort's own event thread.
            int len = port.BytesToRead;
            byte[] datas = new byte[len];
            port.Read(datas, 0, len);

            lock (q) q.Enqueue(datas);
            flag.Set();
        }
    }
}
