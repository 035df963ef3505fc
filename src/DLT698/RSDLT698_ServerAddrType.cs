/*
 * Server address kinds with codes 0 to 3: single, wildcard, group and broadcast, each labelled by
 * a Chinese DescriptionAttribute.
 */
using System.ComponentModel;
#region namespace BelnoRel.DLT698

namespace BelnoRel.DLT698
{
    public enum RSDLT698_ServerAddrType
    {
        [Description("单地址")]
        Single_Addr=0,
        [Description("通配地址")]
        Wildcard_Addr = 1,
        [Description("组地址")]
        Group_Addr = 2,
        [Description("广播地址")]
        Broadcast_Addr = 3
    }
}
#endregion
