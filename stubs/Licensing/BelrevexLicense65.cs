/*
 * STAND-IN (stubs/Licensing): the licence client the engine links against, built as
 * native/BelvaTor.Licensing.dll. The real licence centre can't be had here, so this stand-in
 * plays a centre that always refuses: GetStatus and CheckOnline answer valid:false with a reason
 * and a message, SendRequest answers that the centre can't be reached, Refresh does nothing and
 * no address is known. Nothing here can make a licence valid.
 */
using System;
using System.Collections.Generic;
using System.Text;

public sealed class BelrevexLicense65
{
    /// <summary>
    /// Extra fields the engine adds to every request sent to the centre (PC info, trial sector).
    /// </summary>
    public static Func<object> Extra;

    private readonly string machine, code;

    public BelrevexLicense65(string appDir, string dataDir, string machine, string code, string appBuild)
    {
        this.machine = machine ?? ""; this.code = (code ?? "").Trim();
    }

    /// <summary>
    /// Address of the last centre that answered; none ever does here.
    /// </summary>
    public string LastUrl { get { return ""; } }

    /// <summary>
    /// Centre addresses this client would try, in order; the stand-in knows none.
    /// </summary>
    public List<string> Urls() { return new List<string>(); }

    public string GetStatus()
    {
        if (code.Length == 0) return Refusal("missing", "Lisans kodu girilmemiş.");
        return Refusal("invalid", "Lisans doğrulanamadı. Lisans merkezi bu kodu onaylamadı.");
    }

    public string CheckOnline()
    {
        if (code.Length == 0) return Refusal("missing", "Lisans kodu girilmemiş.");
        return Refusal("invalid", "Lisans merkezi bu kodu onaylamadı.");
    }

    public void Refresh() { }

    public string SendRequest(string payload)
    {
        return "{\"ok\":false,\"unreachable\":true,\"internet\":false,\"error\":" + Quote("Lisans merkezine ulaşılamadı.") + "}";
    }

    private string Refusal(string reason, string message)
    {
        return "{\"valid\":false,\"reason\":" + Quote(reason) + ",\"message\":" + Quote(message) + ",\"code\":" + Quote(code) + ",\"machine\":" + Quote(machine) + ",\"modules\":{}}";
    }

    private static string Quote(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char ch in s ?? "")
        {
            if (ch == '"' || ch == '\\') b.Append('\\').Append(ch);
            else if (ch < 0x20) b.Append("\\u").Append(((int)ch).ToString("x4"));
            else b.Append(ch);
        }
        return b.Append('"').ToString();
    }
}
