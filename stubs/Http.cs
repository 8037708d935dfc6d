// The world's HTTP exchange: one request as read off a connection (HTTPS or plain) and the reply a handler gives.
// World's server reads and writes them; Service and Internet only see these two types.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VelsaFen.Stubs
{
    sealed class HttpRequest
    {
        public string Method;
        public string Path;      // without the query
        public string Query;     // without '?', "" when absent
        public string Host;      // Host header without the port, lower case
        public int Port;         // the local port it arrived on
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public IPEndPoint Remote;
        public IPEndPoint Local;

        public string Text => Encoding.UTF8.GetString(Body);

        public Dictionary<string, object> Json()
        {
            return new JavaScriptSerializer().DeserializeObject(Text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

        public string Arg(string name)
        {
            foreach (string part in (Query ?? "").Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(part.Substring(0, eq)) == name) return Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }
    }

    sealed class HttpReply
    {
        public int Status = 200;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public static HttpReply Bytes(int status, byte[] body, string type)
        {
            var r = new HttpReply { Status = status, Body = body ?? new byte[0] };
            if (type != null) r.Headers["Content-Type"] = type;
            return r;
        }

        public static HttpReply Text(int status, string body, string type = "text/plain; charset=utf-8") => Bytes(status, Encoding.UTF8.GetBytes(body ?? ""), type);

        public static HttpReply Json(int status, object value) => Text(status, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value), "application/json; charset=utf-8");
    }
}
