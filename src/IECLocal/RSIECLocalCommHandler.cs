/*
 * Delegate for callbacks that receive a sender, a message string and a bool named tx.
 */
namespace BelnoRel.IECLocal
{
    public delegate void RSIECLocalCommHandler(object sender, string msg, bool tx);
}
