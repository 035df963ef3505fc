/*
 * Describes one data type; ToString returns TypeName, so lists display the name.
 */
using System;

namespace BelnoRel.DLT698
{
    public class RSDLT698DataType
    {
        public int TypeIndex;
        public String TypeName;
        public int TypeLen;
        public String TypeComment;

        public override string ToString()
        {
            return TypeName;
        }
    }
}
