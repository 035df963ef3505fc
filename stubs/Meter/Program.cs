// Device stand-in: the meter's side of the line, for running the library without a meter.
// Usage: mono Meter.exe <dlt645|dlt698|dlms|iec> <port>  (listens on 127.0.0.1:<port>)
using System;
using System.Threading;

namespace BelnoRel.Stubs.Meter
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Meter.exe <dlt645|dlt698|dlms|iec> <port>");
                return 2;
            }
            RSMeterServer server = new RSMeterServer(args[0], Convert.ToInt32(args[1]));
            Console.WriteLine("{0} meter listening on 127.0.0.1:{1}", args[0], server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
