/*
 * Holds the reader's command bytes, one fixed array per EMDBCMD value, filled once in the
 * constructor and exposed through Buf. MDBHandler writes these arrays to the port as they are,
 * except the 发起付款 command, whose price bytes GetPrice fills in first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MDBHW.V1
{
    /// <summary>
    /// 数据传输模型
    /// </summary>
    public class DataDto
    {
        private readonly Dictionary<EMDBCMD, byte[]> mBufs = new Dictionary<EMDBCMD, byte[]>();

        public Dictionary<EMDBCMD, byte[]> Buf
        {
            get
            {
                return mBufs;
            }
        }

        public enum EMDBCMD
        {
            重启,
            初始化,
            设置最高最低价,
            使能刷卡,
            发起付款,
            商品制作成功,
            交易完成,
            禁止刷卡,
            退回扣款,
            取消商品,
            取消刷卡
        }

        public DataDto()
        {
            mBufs[EMDBCMD.初始化]       = new byte[] { 0x11, 0x00, 0x01,0x00,0x00,0x00 };
            mBufs[EMDBCMD.设置最高最低价] = new byte[] { 0x11, 0x01, 0x00,0xff,0x00, 0x01 };
            mBufs[EMDBCMD.使能刷卡]     = new byte[] { 0x14, 0x01 };
            mBufs[EMDBCMD.禁止刷卡]     = new byte[] { 0x14, 0x00 };
            mBufs[EMDBCMD.取消刷卡]     = new byte[] { 0x14, 0x02 };
            mBufs[EMDBCMD.重启]         = new byte[] { 0x10 };
            mBufs[EMDBCMD.发起付款]     = new byte[] { 0x13, 0x00, 0x00, 0x02, 0x00, 0x01 };//发起付款
            mBufs[EMDBCMD.取消商品]     = new byte[] { 0x13, 0x01 };//取消商品
            mBufs[EMDBCMD.商品制作成功] = new byte[] { 0x13, 0x02 ,0x00,0x01 };//商品制作成功
            mBufs[EMDBCMD.退回扣款]     = new byte[] { 0x13, 0x03 };//退回扣款
            mBufs[EMDBCMD.交易完成]     = new byte[] { 0x13, 0x04 };//交易完成
        }

        /// <summary>
        /// Turns yuan into whole cents by truncation, then writes the low two bytes, high byte
        /// first, into positions 2 and 3 of the stored 发起付款 array itself, so that entry keeps the
        /// last price. For 12.34 the price is 1234 (0x04D2), which gives 0x04 then 0xD2. Above
        /// 655.35 only the low 16 bits remain. bs gets a separate two-byte copy.
        /// </summary>
        public byte[] GetPrice(decimal money,out byte[] bs)
        {
            byte[] buf = mBufs[EMDBCMD.发起付款];
            int price = (int)(money*100);
            byte[] prices = BitConverter.GetBytes(price);
            buf[2] = prices[1];
            buf[3] = prices[0];
            bs = new byte[] { buf[2],buf[3] };
            return buf;
        }

    }
}
