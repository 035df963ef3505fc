/*
 * Event delegate that passes the sender and an RSDLT698MacLayer instance to handlers.
 */
namespace BelnoRel.DLT698
{
    public delegate void RSDLT698_MacHandler(object sender, RSDLT698MacLayer mac);
}
