using System;
using BelnoRel.DLMS;

namespace BelnoRel.Examples
{
    /// <summary>
    /// Reads the clock and the energy register of a DLMS/COSEM meter with RSDLMS's default options
    /// (TCP wrapper to 127.0.0.1:4063, no authentication).
    /// </summary>
    static class Program
    {
        static RSCosemData Read(RSDLMS dlms, ushort classId, string obis)
        {
            RSCosemObject cosem = new RSCosemObject { ClassID = classId, OBIS = obis, Index = 2 };
            if (!dlms.CosemGet(cosem))
                throw new Exception(dlms.LastErrorMsg);
            RSCosemData data = new RSCosemData();
            data.BufferToData(cosem.DataRegion);
            return data;
        }

        static int Main()
        {
            RSDLMS dlms = new RSDLMS();
            if (!dlms.CosemOpen())
            {
                Console.WriteLine("open failed: " + dlms.LastErrorMsg);
                return 1;
            }
            byte[] c = (byte[])Read(dlms, 8, "0.0.1.0.0.255").Value;
            Console.WriteLine("clock  {0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", c[0] * 256 + c[1], c[2], c[3], c[5], c[6], c[7]);
            Console.WriteLine("energy {0}", Read(dlms, 3, "1.0.1.8.0.255").Value);
            dlms.CosemRelese();
            return 0;
        }
    }
}
