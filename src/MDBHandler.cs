/*
 * Runs the payment state machine for the card reader. ReadyPay sends the amount and moves to
 * PreparePay, and each batch of reader text that arrives through MyPort's DataReceived decides the
 * next state in Port_DataReceived. The state field is shared by caller threads, the receive thread
 * and two background tasks: one repeats 交易完成 after success, the other restarts the reader 30
 * seconds into a cancel. Init must run first so the port is subscribed and opening.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace MDBHW.V1
{
    /// <summary>
    /// Callers use this contract: Init once with a port name, then ReadyPay for each sale. PayOver
    /// and ReadyPayErro report outcomes with null event args.
    /// </summary>
    public interface IMDBHandler
    {
        /// <summary>
        /// 初始化MDB
        /// </summary>
        /// <param name="com"></param>
        void Init(string com);

        event EventHandler PayOver;

        /// <summary>
        /// 准备支付
        /// </summary>
        /// <param name="money">支付金额（元）</param>
        void ReadyPay(decimal money);

        void StopPay();

        event EventHandler ReadyPayErro;
    }

    /// <summary>
    /// 全新版MDB处理器
    /// </summary>
    public class MDBHandler : IMDBHandler
    {
        private DataDto data = new DataDto();

        protected MyPort port = new MyPort();
        protected EMDBState state = EMDBState.Init;

        //当前的支付金额
        private decimal mCurrentMoney;
        private byte[] mCurrentMoneyBuf; 

        public event EventHandler PayOver;

        public event EventHandler ReadyPayErro;

        public event Action<string> ShowMsg=delegate { };

        /// <summary>
        /// Blocks for about ten seconds. The first sleep gives MyPort's background task time to
        /// open the port, since Write sends nothing while it is closed. Then 重启 is sent, and the
        /// second sleep lets the reader restart before state becomes Idle and ReadyPay is accepted.
        /// </summary>
        public virtual void Init(string com)
        {
            port.DataReceived += Port_DataReceived;
            port.Init(com, 9600);
            port.ReceivedTimeThreshold = 1000;//默认先设置1000ms
            System.Threading.Thread.Sleep(5000);
            //串口初始化
            SendCMD(DataDto.EMDBCMD.重启);
            System.Threading.Thread.Sleep(5000);
            state = EMDBState.Idle;//激活
            ShowMsg($"Entry State:{state}");
        }


        /// <summary>
        /// Accepted only from Idle or PreparePay, so a second call before the reader answers
        /// resends the payment with the new amount; in any other state it only logs. The state
        /// moves to PreparePay before the write, and the reader's reply then drives
        /// Port_DataReceived.
        /// </summary>
        public virtual void ReadyPay(decimal money)
        {
            if (state != EMDBState.Idle && state != EMDBState.PreparePay)
            {
                ShowMsg($" MDB Not in the normal condition {state} Not a payment");
                return;
            }

                mCurrentMoney = money;
                byte[] buf = data.GetPrice(money, out mCurrentMoneyBuf);
                state = EMDBState.PreparePay;
                ShowMsg($"Entry State:{state}");
                port.Write(buf);
        }

        /// <summary>
        /// money is in cents here: for 发起付款, 250 becomes 2.50 and GetPrice scales it back to 250.
        /// Every other command is written exactly as stored in the table.
        /// </summary>
        public virtual void SendCMD(DataDto.EMDBCMD cmd,int money=0)
        {
            //发送命令
            byte[] buf = data.Buf[cmd];
            switch (cmd)
            {
                case DataDto.EMDBCMD.重启:
                    break;
                case DataDto.EMDBCMD.初始化:
                    break;
                case DataDto.EMDBCMD.设置最高最低价:
                    break;
                case DataDto.EMDBCMD.使能刷卡:
                    break;
                case DataDto.EMDBCMD.发起付款:
                    buf = data.GetPrice((decimal)money/100, out _);
                    break;
                case DataDto.EMDBCMD.商品制作成功:
                    break;
                case DataDto.EMDBCMD.交易完成:
                    break;
                case DataDto.EMDBCMD.禁止刷卡:
                    break;
                default:
                    break;
            }
            port.Write(buf);
        }

        /// <summary>
        /// Sets how long MyPort waits after a reply starts before it hands the batch on; every
        /// reply string compared below must arrive within one such window.
        /// </summary>
        public virtual void SetDelay(int value)
        {
            port.ReceivedTimeThreshold = value;
        }

        /// <summary>
        /// In PreparePay it only resets the local state and sends nothing. In PayStart it sends
        /// 取消商品 and leaves the state for the reader's reply to change. In other states it does
        /// nothing.
        /// </summary>
        public virtual void StopPay()
        {
            switch (state)
            {
                case EMDBState.Init:
                    break;
                case EMDBState.Idle:
                    break;
                case EMDBState.PreparePay:
                    
                    state = EMDBState.Idle;
                    ShowMsg($"Entry State:{state}");
                    break;
                case EMDBState.PayStart:
                    SendCMD(DataDto.EMDBCMD.取消商品);
                    break;
                case EMDBState.PaySuccess:
                    break;
                case EMDBState.CompletePick:
                    break;
                case EMDBState.TimeOut:
                    break;
            }
        }

        /// <summary>
        /// Runs on MyPort's forwarding task, once per batch. The batch is read as ASCII, spaces are
        /// dropped and each CRLF is turned into "-", so 00, CRLF, 1006, CRLF becomes 00-1006-. Each
        /// state then reacts only to exact strings; a batch holding two replies or any other text
        /// leaves the state unchanged.
        /// </summary>
        protected void Port_DataReceived(object sender, System.Collections.Generic.List<byte> e)
        {
            string str = Encoding.ASCII.GetString(e.ToArray()).Replace(" ", "").Replace("\r\n", "-");
            
            ShowMsg(str.Replace("\r\n", "\\r\\n"));
            ShowMsg($"State:{state}");
            switch (state)
            {
                case EMDBState.Init:
                    ShowMsg($"Entry State:{state}");
                    break;
                case EMDBState.Idle:
                    ShowMsg($"Entry State:{state}");
                    break;
                case EMDBState.PreparePay:
                    
                    
                    // Either acknowledgement followed by 1006 in the same batch counts as failure
                    // and returns to Idle, while a bare 00 or 01 moves on to PayStart.
                    if (str.Equals("00-1006-")|| str.Equals("01-1006-"))
                    {
                        ReadyPayErro?.Invoke(this,null);
                        state = EMDBState.Idle;
                        ShowMsg($"Entry State:{state}");
                    }else if (str.Equals("01-") || str.Equals("00-"))
                    {
                        //开始支付阶段
                        state = EMDBState.PayStart;
                        ShowMsg($"Entry State:{state}");
                        
                        ShowMsg("Success ready pay");
                    }


                    break;
                case EMDBState.PayStart:

                    if (str.StartsWith("1005"))
                    {
                        state = EMDBState.PaySuccess;
                        ShowMsg($"Entry State:{state}");
                        ShowMsg("Success pay");
                        // Raises PayOver off the receive thread. After 1 second it resends 交易完成
                        // every 3 seconds until a 00-1007- or 01-1007- reply, handled below, sets
                        // the state back to Idle; with no such reply it keeps sending.
                        new Task(() =>
                        {
                            PayOver?.Invoke(this,null);
                            System.Threading.Thread.Sleep(1000);
                            while (state== EMDBState.PaySuccess)
                            {
                                SendCMD(DataDto.EMDBCMD.交易完成);
                                System.Threading.Thread.Sleep(3000);
                            }
                        }).Start();

                    }else if (str.Equals("0606-"))
                    {
                        // 0606- leads to Cancel and starts the 30 second watchdog; 1006- leads to
                        // TimeOut. From either state only 1004- returns to Idle.
                        state = EMDBState.Cancel;
                        ShowMsg($"Entry State:{state}");
                        ProCancelPay();
                    }else if (str.Equals("1006-"))
                    {
                        state = EMDBState.TimeOut;
                        ShowMsg($"Entry State:{state}");
                    }

                    break;
                case EMDBState.PaySuccess:
                    if (str.Equals("01-1007-")|| str.Equals("00-1007-"))
                    {
                        state = EMDBState.Idle;
                        ShowMsg($"Entry State:{state}");
                    }
                    break;
                case EMDBState.CompletePick:


                    break;
                case EMDBState.TimeOut:
                // TimeOut and Cancel share one exit: a 1004- reply returns to Idle, which also
                // ends the ProCancelPay loop.
                case EMDBState.Cancel:

                    if (str.Equals("1004-"))
                    {
                        state = EMDBState.Idle;
                        ShowMsg($"Entry State:{state}");
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Polls every 100 ms while the state stays Cancel. If 30 seconds pass without the 1004-
        /// reply, it sends 重启, waits 5 seconds for the restart and, if the state is still Cancel,
        /// sets Idle.
        /// </summary>
        private void ProCancelPay()
        {
            new Task(() => {
                DateTime st=DateTime.Now;
                while (state== EMDBState.Cancel)
                {
                    System.Threading.Thread.Sleep(100);

                    if (DateTime.Now-st>=TimeSpan.FromSeconds(30))
                    {
                        SendCMD(DataDto.EMDBCMD.重启);
                        System.Threading.Thread.Sleep(5000);
                        ShowMsg("30秒重启");
                        if (state == EMDBState.Cancel)
                        {
                            state = EMDBState.Idle;
                            ShowMsg($"Entry State:{state}");
                        }
                        return;
                    }
                }
            }).Start();
        }


    }

    /// <summary>
    /// Skips the restart and the long waits. Init enables the reader, sets the price limits and
    /// clears any open transaction, and StopPay works in any state.
    /// </summary>
    public class MDBHandler2 : MDBHandler
    {
        protected bool IsInit = false;
        /// <summary>
        /// Sends the cancel, close and finish commands twice over, 100 ms apart, without waiting
        /// for any reply, then forces Idle; it blocks for about 700 ms.
        /// </summary>
        public override void StopPay()
        {
            SendCMD(DataDto.EMDBCMD.取消商品);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.取消刷卡);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.商品制作成功);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.交易完成);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.取消商品);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.取消刷卡);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.商品制作成功);
            System.Threading.Thread.Sleep(100);
            SendCMD(DataDto.EMDBCMD.交易完成);

            state = EMDBState.Idle;
        }

        /// <summary>
        /// Runs once per instance because of IsInit; state stays Init until the closing StopPay
        /// sets it to Idle.
        /// </summary>
        public override void Init(string com)
        {
            if (IsInit)
            {
                return;
            }
            port.DataReceived += Port_DataReceived;
            port.Init(com, 9600);//9600
            port.ReceivedTimeThreshold = 1000;//默认先设置1000ms
            System.Threading.Thread.Sleep(1000);
            //使能刷卡
            SendCMD(DataDto.EMDBCMD.使能刷卡);
            System.Threading.Thread.Sleep(50);
            SendCMD(DataDto.EMDBCMD.设置最高最低价);
            System.Threading.Thread.Sleep(50);
            StopPay();
            IsInit = true;
        }
    }
}
