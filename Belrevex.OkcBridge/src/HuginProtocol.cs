/*
 * Holds an HTTP reply from the device as its status code and parsed JSON body. The extension
 * helpers read nested objects and object lists from parsed dictionaries and yield null or nothing,
 * instead of throwing, when a key is missing or has another type.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Belrevex.OkcBridge {
    internal sealed class HgResp {
        public int Code;                                                // HTTP durum kodu
        public Dictionary<string, object> Body;                         // çözümlenmiş yanıt (yoksa null)
        /// <summary>
        /// A missing body counts as success when the code is 2xx.
        /// </summary>
        public bool Ok { get { return Code >= 200 && Code < 300 && (Body == null || MiniJson.S(Body, "status") != "ERROR"); } }
        /// <summary>
        /// Prefers the "data" object, then the whole body, then an empty dictionary.
        /// </summary>
        public Dictionary<string, object> Data { get { var d = Body.Obj("data"); return d ?? Body ?? new Dictionary<string, object>(); } }
    }

    internal static class JX {
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is Dictionary<string, object> ? (Dictionary<string, object>)v : null; }
        public static IEnumerable<Dictionary<string, object>> Objs(this Dictionary<string, object> d, string k) {
            object v; if (d != null && d.TryGetValue(k, out v) && v is List<object>)
                foreach (object o in (List<object>)v) if (o is Dictionary<string, object>) yield return (Dictionary<string, object>)o;
        }
    }
}
