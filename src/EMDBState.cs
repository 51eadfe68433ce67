/*
 * Lists the states of MDBHandler's state machine: Init (-1) until Init completes, then Idle (0),
 * with the rest numbered from 1 in declaration order.
 */
namespace MDBHW.V1
{
    /// <summary>
    /// EMDB当前状态
    /// </summary>
    public enum EMDBState
    {
        Init=-1,
        /// <summary>
        /// 活跃
        /// </summary>
        Idle=0,
        /// <summary>
        /// 准备支付
        /// </summary>
        PreparePay,
        /// <summary>
        /// 支付开始
        /// </summary>
        PayStart,
        /// <summary>
        /// 支付成功
        /// </summary>
        PaySuccess,
        /// <summary>
        /// 出货完成
        /// </summary>
        CompletePick,
        /// <summary>
        /// 支付超时
        /// </summary>
        TimeOut,
        /// <summary>
        /// 用户取消支付
        /// </summary>
        Cancel,
    }
}
