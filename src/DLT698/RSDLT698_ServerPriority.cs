/*
 * Server priority levels: 0 is normal priority and 1 is high priority.
 */
using System.ComponentModel;
#region namespace BelnoRel.DLT698

namespace BelnoRel.DLT698
{
    public enum RSDLT698_ServerPriority
    {
        [Description("普通优先级")]
        Normal_Priority = 0,
        [Description("高优先级")]
        High_Priority = 1
    }
}
#endregion
