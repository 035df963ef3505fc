/*
 * Groups objects under one interface class; CreateObject returns an object that points back at
 * this class and copies its IDs, but does not add it to ObjectList.
 */
using System;
using System.Collections.Generic;

namespace BelnoRel.DLT698
{
    public class RSDLT698Class
    {
        public List<RSDLT698Object> ObjectList = new List<RSDLT698Object>();
        
        public int GroupID;
        public int ClassID;
        public String ClassName;

        public RSDLT698Object CreateObject()
        {
            RSDLT698Object rso = new RSDLT698Object();
            rso.InterfaceClass = this;
            rso.GroupID = GroupID;
            rso.ClassID = ClassID;
            return rso;
        }

    }
}
