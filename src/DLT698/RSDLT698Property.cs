/*
 * Holds one property of an object with its identifiers, type, error code, element index and
 * values; it defaults to class 1, object "0000" and property index 2, and Data starts null while
 * DataList starts empty.
 */
using System;
using System.Collections.Generic;


namespace BelnoRel.DLT698
{
    public class RSDLT698Property
    {
        public RSDLT698Object Parent;

        public int GroupID;
        public int ClassID = 1;

        public String ObjectID = "0000";
        public int PropertyIndex = 2;
        public String PropertyName;

        public int DataType;
        public int ErrorCode;
        public Boolean Checked;
        public int ElementIndex;
        public List<Byte> Value = new List<byte>();
        public RSDLT698Data Data;

        public List<RSDLT698Data> DataList = new List<RSDLT698Data>();
        
        public RSDLT698Property()
        {
        }
    }
}
