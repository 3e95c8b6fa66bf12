using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Belrevex.Core;
using Belrevex.Engine;
using Xunit;

// The engine keeps process-wide state (the JSON clock and the store's anchor root), as one engine
// per process does; two engines running side by side in one test run disturb each other's saves.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds the engine as EngineHost does, in temp folders, and runs a request either through the
// full HandleApi (licence gate included) or behind the gate: the steps HandleApi takes after the
// licence check, with the gate's verdict standing as a valid licence for the given business kind.
public sealed class EngineHarness : IDisposable
{
    public readonly App App;
    public readonly string Root;
    public JObj Licence;
    static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public EngineHarness(string sector = "market")
    {
        Root = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
        string app = Path.Combine(Root, "app"), data = Path.Combine(Root, "Data");
        Directory.CreateDirectory(Path.Combine(app, "web"));
        App.HostSecret = "test-host-secret";
        App = new App(app, data, Path.Combine(data, "belvator_v9_data.json"), Path.Combine(Root, "Yedekler"), Root);
        App.Log = s => { };
        App.Open();
        App.RegisterHandlers();
        Licence = U.O("valid", true, "sector", sector, "customer", "", "message", "");
    }

    public void Dispose() { try { App.Dispose(); } catch { } try { Directory.Delete(Root, true); } catch { } }

    static object Call(object target, string name, params object[] args)
    {
        try { return typeof(App).GetMethod(name, Any).Invoke(target, args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    static Ctx NewCtx(string method, string path, object body, string session, IDictionary<string, string> headers)
    {
        var c = new Ctx { Method = method, Path = path, RemoteAddress = "127.0.0.1" };
        int q = path.IndexOf('?');
        if (q >= 0) { c.Path = path.Substring(0, q); foreach (string kv in path.Substring(q + 1).Split('&')) { int e = kv.IndexOf('='); c.Query[Uri.UnescapeDataString(e < 0 ? kv : kv.Substring(0, e))] = e < 0 ? "" : Uri.UnescapeDataString(kv.Substring(e + 1)); } }
        c.SetBody(body == null ? "" : body as string ?? Json.Write(body));
        if (session != null) c.Headers["X-Belrevex-Session"] = session;
        if (headers != null) foreach (var h in headers) c.Headers[h.Key] = h.Value;
        return c;
    }

    static JObj Reply(Ctx c) { return c.JsonValue as JObj ?? (c.Bytes != null && (c.ContentType ?? "").Contains("json") ? Json.ParseObj(System.Text.Encoding.UTF8.GetString(c.Bytes)) : new JObj()); }

    /// The full engine path, licence gate included, as the HTTP listener runs it.
    public JObj Full(string method, string path, object body = null, string session = null)
    {
        Ctx c = NewCtx(method, path, body, session, null);
        App.Handle(c);
        return Reply(c).Set("_status", (long)c.Status);
    }

    /// Handle's own error handling around HandleApi's steps after the licence gate.
    public JObj Api(string method, string path, object body = null, string session = null, IDictionary<string, string> headers = null)
    {
        Ctx c = NewCtx(method, path, body, session, headers);
        long clock = JNode.Clock;
        try
        {
            App.RequestLicenseStatus = null;
            App.InitializeV24();
            foreach (string pump in new[] { "OkcPump39", "PoolUpdatePump43", "Sched37Pump" }) try { Call(App, pump); } catch { }
            if (!RunHandlers(c, "_preSession"))
            {
                App.RequestLicenseStatus = Licence;
                if (!(bool)Call(App, "HandleF26Kiosk", c, c.Path))
                {
                    App.AssertSession(c, c.Path);
                    JObj user = App.SessionUser(c);
                    App.F31User = user != null ? user.Str("displayName") : "";
                    App.SyncLicenseSector();
                    if (!App.Settings.Bool("sectorLocked") && !U.In(c.Path, new[] { "/api/state", "/api/auth/bootstrap", "/api/auth/login", "/api/auth/logout", "/api/license/activate", "/api/business/sector", "/api/shutdown" }))
                        throw new UserError("Lisansın iş kolunu merkezdeki Belrevex Lisans Panelinden atayın.");
                    App.AssertEndpointRole36(c, c.Path, c.Method);
                    if (!(bool)Call(App, "AssertF29Approval", c, c.Path, c.Method) && !RunHandlers(c, "_handlers"))
                        c.SendJson(U.O("ok", false, "error", "İstek bulunamadı."), 404);
                }
            }
            if (JNode.Clock != clock) App.Save();
        }
        catch (Exception ex)
        {
            if (JNode.Clock != clock) App.State = App.Store.Load();
            c.ResponseHeaders.Clear();
            c.SendJson(U.O("ok", false, "error", ex.Message, "exception", ex.GetType().Name), 500);
        }
        return Reply(c).Set("_status", (long)c.Status);
    }

    bool RunHandlers(Ctx c, string field)
    {
        foreach (Handler h in (List<Handler>)typeof(App).GetField(field, Any).GetValue(App))
            if (h(c, c.Path, c.Method)) return true;
        return false;
    }

    /// Logs in through the engine's own login handler and returns the session token.
    public string Login(string username = "admin", string password = "1")
    {
        JObj r = Api("POST", "/api/auth/login", U.O("username", username, "password", password));
        if (!r.Bool("ok")) throw new InvalidOperationException("login: " + r.Str("error"));
        return r.Str("token");
    }
}
