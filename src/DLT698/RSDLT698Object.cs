/*
 * Holds one object of an interface class, linked back to that class, with its identifiers, name,
 * properties and methods.
 */
using System;
using System.Collections.Generic;

namespace BelnoRel.DLT698
{
    public class RSDLT698Object
    {
        public RSDLT698Class InterfaceClass;

        public int GroupID;
        public int ClassID;
        public String ObjectID;
        public String ObjectName;

        public List<RSDLT698Property> PropertyList = new List<RSDLT698Property>();
        public List<RSDLT698Method> MethodList = new List<RSDLT698Method>();
    }
}
