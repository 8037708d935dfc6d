/*
 * JSON helpers over JavaScriptSerializer with an 8 MiB length limit, plus a Node record holding a
 * name, tag and outbound dictionary.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VelsaFen
{
    public static class Json
    {
        /// <summary>
        /// Takes alternating key and value arguments. Keys must be strings, an odd count throws at
        /// pairs[i + 1], and a duplicate key throws from Dictionary.Add.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                d.Add((string)pairs[i], pairs[i + 1]);
            return d;
        }
        public static string Write(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(value);
        }
        public static Dictionary<string, object> Read(string value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }
                .Deserialize<Dictionary<string, object>>(value);
        }
    }

    public sealed class Node
    {
        public string Name;
        public string Tag;
        public Dictionary<string, object> Outbound;
    }
}
