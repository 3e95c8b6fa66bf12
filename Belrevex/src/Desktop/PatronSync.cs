/*
 * Keeps the owner's (patron) app link alive from the host. Each Tick asks the engine for the link
 * through api/patron/host. When the link is on and the engine names a service, the branch
 * snapshot is sent to the service's /branch/sync (only when its fingerprint changed) together
 * with the results of earlier commands, and each command the service hands back is run through
 * api/patron/execute. The outcome is reported back to the engine with a POST to api/patron/host,
 * which shows it on the patron settings screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Desktop
{
    public sealed class PatronSync
    {
        /// <summary>
        /// local(path, body) calls the engine: GET when body is null, otherwise a JSON POST.
        /// </summary>
        private readonly Func<string, string, string> local;
        private readonly List<object> results = new List<object>();
        private string sentFingerprint = "", sentConnection = "", lastReport = "";
        private DateTime nextSync = DateTime.MinValue, reportedAt = DateTime.MinValue;

        public PatronSync(Func<string, string, string> local) { this.local = local; }

        public void Tick()
        {
            JObj host = Json.ParseObj(local("api/patron/host", null));
            if (host == null || !host.Bool("ok")) throw new Exception("Patron bağlantı hizmeti yanıt vermedi.");
            if (!host.Bool("enabled"))
            {
                sentFingerprint = ""; results.Clear();
                Report(U.O("enabled", false, "connected", false, "pending", host.Bool("pending"), "error", host.Str("error")));
                return;
            }
            string url = host.Str("url").Trim().TrimEnd('/');
            if (url.Length == 0) { Report(U.O("enabled", true, "connected", false, "error", "Patron hizmet adresi tanımlı değil.")); return; }
            if (host.Str("connectionId") != sentConnection) { sentConnection = host.Str("connectionId"); sentFingerprint = ""; results.Clear(); nextSync = DateTime.MinValue; }
            if (DateTime.UtcNow < nextSync) return;
            nextSync = DateTime.UtcNow.AddSeconds(15);
            try
            {
                string fingerprint = host.Str("fingerprint");
                JObj body = U.O("branchId", host["branchId"], "connectionId", host["connectionId"], "machineId", host["machineId"], "fingerprint", fingerprint, "results", new JArr(results));
                if (fingerprint != sentFingerprint) body.Set("snapshot", host["snapshot"]);
                JObj answer = Call(url + "/branch/sync", host.Str("token"), body);
                if (answer == null || !answer.Bool("ok")) throw new Exception(answer != null && answer.Str("error").Length > 0 ? answer.Str("error") : "Patron hizmeti eşitlemeyi kabul etmedi.");
                sentFingerprint = fingerprint; results.Clear();
                foreach (JObj command in (answer.Arr("commands") ?? new JArr()).Objs())
                {
                    JObj done = Json.ParseObj(local("api/patron/execute", Json.Write(U.O("connectionId", host["connectionId"], "command", command))));
                    if (done != null && done.Bool("ok") && done.Obj("result") != null) results.Add(done.Obj("result"));
                }
                // Results of these commands go out with the next sync, which is not delayed.
                if (results.Count > 0) nextSync = DateTime.MinValue;
                Report(U.O("enabled", true, "connected", true, "error", "", "lastSync", U.NowIso()));
            }
            catch (Exception ex) { Report(U.O("enabled", true, "connected", false, "error", "Patron hizmetine bağlanılamadı: " + ex.Message)); }
        }

        /// <summary>
        /// Posts the status when it changed, and at least once a minute so a restarted or cleared
        /// status on the engine side is filled again.
        /// </summary>
        private void Report(JObj status)
        {
            string text = Json.Write(status);
            if (text == lastReport && (DateTime.UtcNow - reportedAt).TotalSeconds < 60) return;
            status.Set("at", U.NowIso());
            local("api/patron/host", Json.Write(status));
            lastReport = text; reportedAt = DateTime.UtcNow;
        }

        private static JObj Call(string url, string token, JObj body)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "POST"; r.Timeout = 20000; r.ReadWriteTimeout = 20000;
            r.ContentType = "application/json; charset=utf-8";
            if (token.Length > 0) r.Headers["Authorization"] = "Bearer " + token;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(body));
            r.ContentLength = bytes.Length;
            using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            try { using (WebResponse response = r.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return Json.ParseObj(reader.ReadToEnd()); }
            catch (WebException ex) { if (ex.Response == null) throw; using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) return Json.ParseObj(reader.ReadToEnd()); }
        }
    }
}
