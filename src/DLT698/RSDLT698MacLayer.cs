namespace BelnoRel.DLT698
{
    /// <summary>
    /// Holds one link-layer frame exchange: a flag, the bytes sent and the bytes received.
    /// </summary>
    public class RSDLT698MacLayer
    {
        public int Flag;
        public byte[] TxBuf,RxBuf;
    }
}
