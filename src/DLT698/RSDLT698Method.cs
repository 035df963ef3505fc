/*
 * Holds one method of an object: its parent, identifiers, index and name, a checked flag, raw
 * value bytes and a data object.
 */
using System;
using System.Collections.Generic;

namespace BelnoRel.DLT698
{
    public class RSDLT698Method
    {
        public RSDLT698Object Parent;

        public int GroupID;
        public int ClassID;
        public String ObjectID;
        public int MethodIndex;
        public String MethodName;

        public Boolean Checked;

        public List<Byte> Value = new List<byte>();
        public RSDLT698Data DataObject = new RSDLT698Data();
    }
}
