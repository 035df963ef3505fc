/*
 * Declares a callback signature that passes a sender and an RSFrame645.
 */
namespace BelnoRel.DLT645
{
    public delegate void RSDLT645_ReceiveHandler(object sender, RSFrame645 frame);
}
