/*
 * Link function codes: 0x01 for link connection management and 0x03 for user data.
 */
using System.ComponentModel;
#region namespace BelnoRel.DLT698

namespace BelnoRel.DLT698
{
    public enum RSDLT698_Function
    {
        [Description("链路连接管理")]
        LinkConnect = 0x01,
        [Description("用户数据")]
        UserData = 0x03

    }
}
#endregion
