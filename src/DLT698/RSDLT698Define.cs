/*
 * Defines the transport choice RSDLT698 branches on (Local_Port uses the serial port, anything
 * else the socket) and the values named by DIRPRM; Description attributes hold display text.
 */
using System.ComponentModel;

namespace BelnoRel.DLT698
{
    public enum RSDLT698_CommInterface
    {
        [Description("本地串口")]
        Local_Port = 0,
        [Description("远程互联网")]
        Remote_Net = 1,
    }

    public enum RSDLT698_DIRPRM
    {
        [Description("客户机响应")]
        Client_Response = 0,
        [Description("客户机请求")]
        Client_Request = 1,
        [Description("服务器上报")]
        Server_Report = 2,
        [Description("服务器响应")]
        Server_Response = 3,
    }
}
