/*
 * Holds the result of parsing local program text. Each data set keeps one raw line, its content
 * text, an action string, a list of string values and a unit. A program object groups the raw
 * text, the parsed data sets, two flags and a user object that is passed through untouched.
 */
using System.Collections.Generic;

namespace BelnoRel.IECLocal
{
    public class RSIECLocalDataSet
    {
        // 原始的行数据
        public string DataLine = "";
        // 单条数据的信息，不含值和单位
        public string Content = "";
        // 数据动作
        public string DI = "";
        // 数据值，类型不一定是Int32
        public List<string> Values = new List<string>();
        // 数据的单位
        public string Unit = "";

        // 可视化接口查看结构使用
        public override string ToString()
        {
            // Returning Content makes debugger views and lists show each data set by its content
            // text.
            return this.Content;
        }

        // 获取所有的值
        public string GetValues()
        {
            // 拼接多个值为一个字符串
            string strVal = "";
            foreach (var val in this.Values)
            {
                // Each value gets a trailing space and Trim then removes the last one. For
                // example, ["12", "V"] becomes "12 V" and an empty list gives "". Spaces at the
                // start of the first value or the end of the last value are trimmed too.
                strVal += val + " ";
            }
            return strVal.Trim();
        }
    }

    public class RSIECLocalProgObject
    {
        // 原始内容
        public string Contnet = "";
        // 解析过程中生成的数据对象
        public List<RSIECLocalDataSet> DataSetList = new List<RSIECLocalDataSet>();

        // 设置或者获取数据
        public bool Result = false;
        // 设置或者获取数据
        public bool Block = false;
        // 之前发送的对象，进行透传，Prog不理解
        public object UserObject = null;
    }
}
