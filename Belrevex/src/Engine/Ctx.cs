/*
 * Carries one request and its reply through the engine, whether it came from HttpListener or was
 * built in code. FromListener copies the method, path, query, headers and remote address, and
 * leaves the body stream unread until Body is first asked for. Internal builds a request whose
 * JSON body is preset and whose reply is captured rather than encoded. Handlers read input through
 * Body, ReadJson, Obj or ObjOrNull and record output with SendJson, SendBytes and AddHeader, which
 * only set fields. WriteTo later puts the status, headers and bytes onto the listener response.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    /// <summary>An API handler: answers the request and returns true, or returns false to pass it on.</summary>
    public delegate bool Handler(Ctx c, string path, string method);

    public sealed class Ctx
    {
        public string Method = "GET";
        public string Path = "/";
        public NameValueCollection Query = new NameValueCollection();
        public NameValueCollection Headers = new NameValueCollection();
        public string RemoteAddress = "";
        private string _body;
        private bool _bodyRead;
        private Func<string> _bodyReader;
        public object JsonOverride;
        private bool _hasOverride;
        public byte[] Bytes;
        public string ContentType;
        public int Status = 200;
        public readonly List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();
        public bool Sent;
        public object JsonValue;
        public bool TerminalCapture;

        public string RemoteKasa = "";

        public JObj TerminalUser;
        public bool F26Internal;
        public JArr PrintJobs37;

        public Ctx()
        {
        }

        /// <summary>
        /// The method is uppercased, so handlers can compare it with "GET" or "POST" exactly; the
        /// body is only wrapped in a reader here.
        /// </summary>
        public static Ctx FromListener(HttpListenerContext c)
        {
            Ctx x = new Ctx();
            x.Method = c.Request.HttpMethod.ToUpperInvariant();
            x.Path = c.Request.Url.AbsolutePath;
            x.Query = c.Request.QueryString;
            x.Headers = c.Request.Headers;
            // Reading RemoteEndPoint can throw, so any failure leaves RemoteAddress empty instead
            // of failing the request.
            try { x.RemoteAddress = c.Request.RemoteEndPoint != null ? c.Request.RemoteEndPoint.Address.ToString() : ""; }
            catch { x.RemoteAddress = ""; }
            HttpListenerRequest req = c.Request;
            // The delegate reads req.InputStream only when Body first calls it; Body's _bodyRead
            // flag keeps the one-time stream from being read twice.
            x._bodyReader = delegate
            {
                using (StreamReader rd = new StreamReader(req.InputStream, Encoding.UTF8))
                    return rd.ReadToEnd();
            };
            return x;
        }

        /// <summary>
        /// No body reader is set, so ReadJson always returns the given body object, even when it is
        /// null, because SetJson marks the override.
        /// </summary>
        public static Ctx Internal(string method, string path, object body)
        {
            Ctx x = new Ctx();
            x.Method = method;
            x.Path = path;
            x.TerminalCapture = true;
            x.SetJson(body);
            return x;
        }

        /// <summary>
        /// Marking the body as read means the lazy stream reader is never called after this.
        /// </summary>
        public void SetBody(string text) { _body = text; _bodyRead = true; }
        public void SetJson(object v) { JsonOverride = v; _hasOverride = true; }

        public string Header(string name) { return Headers[name] ?? ""; }
        public string Q(string name) { return Query[name] ?? ""; }

        public string Body
        {
            get
            {
                // The reader runs at most once; if it throws, an empty body is cached and later
                // reads do not retry.
                if (!_bodyRead)
                {
                    _bodyRead = true;
                    try { _body = _bodyReader != null ? _bodyReader() : ""; }
                    catch { _body = ""; }
                }
                return _body ?? "";
            }
        }

        public object ReadJson()
        {
            // A JSON override wins over any text body, including a null override.
            if (_hasOverride) return JsonOverride;
            string t = Body;
            // An empty or whitespace-only body gives null without parsing.
            if (string.IsNullOrWhiteSpace(t)) return null;
            return Json.Parse(t);
        }

        public JObj Obj()
        {
            object v = ReadJson();
            // Obj returns an empty JObj for a missing body or a non-object value such as an array,
            // so callers can read fields without null checks; ObjOrNull keeps that difference.
            return v as JObj ?? new JObj();
        }

        public JObj ObjOrNull()
        {
            return ReadJson() as JObj;
        }

        public void SendBytes(byte[] bytes, string contentType, int status)
        {
            Bytes = bytes;
            ContentType = contentType;
            Status = status;
            Sent = true;
        }

        public void SendJson(object value, int status = 200)
        {
            JsonValue = value;
            Status = status;
            Sent = true;
            // With TerminalCapture set, Bytes and ContentType are left as they were and the caller
            // reads JsonValue directly.
            if (!TerminalCapture)
            {
                Bytes = Encoding.UTF8.GetBytes(Json.Write(Json.Normalize(value)));
                ContentType = "application/json; charset=utf-8";
            }
        }

        public void AddHeader(string name, string value)
        {
            ResponseHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public void WriteTo(HttpListenerResponse res)
        {
            res.StatusCode = Status;
            // A reply that was never sent still goes out as status 200 with a JSON content type
            // and an empty body.
            res.ContentType = ContentType ?? "application/json; charset=utf-8";
            // The content security policy is added only to HTML replies.
            if ((ContentType ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                res.AddHeader("Content-Security-Policy",
                    "default-src 'self'; connect-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval'; " +
                    "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; " +
                    "worker-src 'self' blob:; frame-src 'self' blob:; object-src 'none'; base-uri 'self'; " +
                    "form-action 'self'");
            res.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate, max-age=0");
            res.AddHeader("Pragma", "no-cache");
            foreach (KeyValuePair<string, string> kv in ResponseHeaders)
            {
                res.AddHeader(kv.Key, kv.Value);
            }
            // Null Bytes gives a zero-length body with Content-Length 0, and closing the output
            // stream ends the reply.
            byte[] data = Bytes ?? new byte[0];
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
            res.OutputStream.Close();
        }

        public string ResponseText
        {
            get { return Bytes == null ? "" : Encoding.UTF8.GetString(Bytes); }
        }
    }
}
