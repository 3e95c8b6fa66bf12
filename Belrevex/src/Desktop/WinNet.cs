/*
 * Prepares the PC to serve handhelds by loading or creating a self-signed server-auth certificate
 * in the current user's personal store, adding inbound firewall rules for two fixed TCP ports,
 * reserving a local HTTP port for a user SID, and launching programs elevated. Certificate
 * creation tries the CertEnroll COM path first and falls back to the managed CertificateRequest
 * path, and the thumbprint is remembered in a text file so later runs reuse the same certificate.
 * Firewall and URL reservation work runs through netsh, and each helper returns an integer status
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Belrevex.Desktop
{
    public static class WinNet
    {
        /// <summary>
        /// Reuses the certificate named in waiter-cert.txt only if it is still in the store, has a
        /// private key and will not expire within a day. For example, one expiring in 12 hours
        /// fails NotAfter &lt; now+1 day and is replaced. If both creation paths fail, one
        /// exception carries both error messages.
        /// </summary>
        public static X509Certificate2 LoadOrCreateCertificate(string root)
        {
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, "waiter-cert.txt");
            X509Certificate2 cert = null;
            if (File.Exists(path)) cert = FindCert(File.ReadAllText(path).Trim());
            if (cert == null || !cert.HasPrivateKey || cert.NotAfter < DateTime.Now.AddDays(1))
            {
                string thumb;
                try { thumb = CreateCertificate(); }
                catch (Exception first)
                {
                    try { thumb = CreateCertificateManaged(); }
                    catch (Exception managed) { throw new Exception("Bağlantı sertifikası oluşturulamadı. Windows: " + first.Message + " / " + managed.Message); }
                }
                // Reloads the new certificate from the store, so the returned object is the stored
                // one and the private-key check covers what was actually saved.
                cert = FindCert(thumb);
                if (cert == null || !cert.HasPrivateKey) throw new Exception("Yazılım sertifikasının özel anahtarı kaydedilemedi.");
                // The thumbprint file is written only after that check succeeds, so a failed
                // creation leaves the previous file as it was.
                File.WriteAllText(path, cert.Thumbprint);
            }
            return cert;
        }

        private static X509Certificate2 FindCert(string thumb)
        {
            // Returns null for a missing or blank thumbprint, which makes the caller create a new
            // certificate.
            if (string.IsNullOrEmpty(thumb)) return null;
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so an untrusted self-signed certificate is still found.
                // Chain trust plays no part here.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                return found.Count > 0 ? found[0] : null;
            }
        }

        /// <summary>
        /// throwOnError is true, so an unregistered ProgID throws, and that exception triggers the
        /// managed fallback in LoadOrCreateCertificate.
        /// </summary>
        private static object Com(string progId) { return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true)); }

        /// <summary>
        /// Builds a self-signed certificate through CertEnroll and returns its thumbprint. Subject
        /// and issuer are the same distinguished name, and the key is created in the user context
        /// rather than the machine context.
        /// </summary>
        private static string CreateCertificate()
        {
            dynamic key = Com("X509Enrollment.CX509PrivateKey");
            key.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            key.KeySpec = 1;
            key.Length = 2048;
            key.MachineContext = false;
            key.ExportPolicy = 0;
            key.Silent = true;
            key.Create();
            dynamic dn = Com("X509Enrollment.CX500DistinguishedName");
            dn.Encode("CN=BelvaTor.local", 0);
            dynamic request = Com("X509Enrollment.CX509CertificateRequestCertificate");
            request.InitializeFromPrivateKey(1, key, "");
            request.Subject = dn;
            request.Issuer = dn;
            // Validity starts a day earlier so small clock differences do not make a fresh
            // certificate not yet valid. It ends ten years later.
            request.NotBefore = DateTime.Now.AddDays(-1);
            request.NotAfter = DateTime.Now.AddYears(10);
            dynamic hash = Com("X509Enrollment.CObjectId"); hash.InitializeFromValue("2.16.840.1.101.3.4.2.1"); request.HashAlgorithm = hash;
            dynamic serverAuth = Com("X509Enrollment.CObjectId"); serverAuth.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            dynamic usages = Com("X509Enrollment.CObjectIds"); usages.Add(serverAuth);
            dynamic eku = Com("X509Enrollment.CX509ExtensionEnhancedKeyUsage"); eku.InitializeEncode(usages);
            request.X509Extensions.Add(eku);
            dynamic usage = Com("X509Enrollment.CX509ExtensionKeyUsage"); usage.InitializeEncode(160);
            request.X509Extensions.Add(usage);
            dynamic enrollment = Com("X509Enrollment.CX509Enrollment");
            enrollment.InitializeFromRequest(request);
            enrollment.CertificateFriendlyName = "BelvaTor Garson TLS";
            // The request output is passed straight to InstallResponse, which installs the
            // certificate with its key into the user store.
            string pkcs12 = enrollment.CreateRequest(1);
            enrollment.InstallResponse(2, pkcs12, 1, "");
            object installed = enrollment;
            // Reads the Certificate property through reflection, passing one argument, and gets
            // back base64 text that is decoded to compute the thumbprint.
            string base64 = (string)installed.GetType().InvokeMember("Certificate", BindingFlags.GetProperty, null, installed, new object[] { 1 });
            using (var c = new X509Certificate2(Convert.FromBase64String(base64))) return c.Thumbprint;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CreateCertificateManaged()
        {
            // Managed fallback. The key starts in a uniquely named CSP container so separate runs
            // never share a container.
            var csp = new System.Security.Cryptography.CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider")
            {
                KeyContainerName = "BelvaTor-" + Guid.NewGuid().ToString("N"),
                Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt
            };
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048, csp))
            {
                // The temporary CSP container is not kept. The lasting key comes from the PFX
                // import below.
                rsa.PersistKeyInCsp = false;
                var req = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                    "CN=BelvaTor.local", rsa,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                var usages = new System.Security.Cryptography.OidCollection();
                usages.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(usages, false));
                req.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(
                    System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature, false));
                // The random password only protects the in-memory PFX round trip and is never
                // stored.
                string password = Guid.NewGuid().ToString("N");
                byte[] pfx;
                using (var unsaved = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                    pfx = unsaved.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, password);
                // Re-importing the PFX with UserKeySet and PersistKeySet attaches a persisted user
                // private key, which the in-memory certificate from CreateSelfSigned lacks.
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    pfx, password,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet |
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet);
                cert.FriendlyName = "BelvaTor Garson TLS";
                using (var store = new System.Security.Cryptography.X509Certificates.X509Store(
                    System.Security.Cryptography.X509Certificates.StoreName.My,
                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
                {
                    store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                    store.Add(cert);
                }
                return cert.Thumbprint;
            }
        }

        /// <summary>
        /// Runs netsh from the system folder with no window. Standard output is read to the end,
        /// then standard error, and the two are appended in that order to output when it is given.
        /// Returns the exit code.
        /// </summary>
        private static int Netsh(string args, StringBuilder output)
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"), args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (output != null) output.Append(text);
                return p.ExitCode;
            }
        }

        public static int FirewallRules(string program)
        {
            int rc = 0;
            // Quotes are removed because the path is placed inside quoted netsh arguments.
            program = (program ?? "").Replace("\"", "");
            // Clears every inbound rule for this program, then each named rule, so repeated runs
            // do not pile up duplicates. Delete results are ignored.
            Netsh("advfirewall firewall delete rule name=all dir=in program=\"" + program + "\"", null);
            var ports = new[]{ new KeyValuePair<string,int>("BelvaTor Garson 48750", 48750), new KeyValuePair<string,int>("BelvaTor Yerel Menu 48751", 48751) };
            foreach (var p in ports)
            {
                Netsh("advfirewall firewall delete rule name=\"" + p.Key + "\"", null);
                int add = Netsh("advfirewall firewall add rule name=\"" + p.Key + "\" dir=in action=allow protocol=TCP localport=" + p.Value + " program=\"" + program + "\" profile=private,domain,public remoteip=localsubnet enable=yes", null);
                // rc keeps the exit code of the last failing add, so 0 means both rules were
                // added.
                if (add != 0) rc = add;
            }
            return rc;
        }

        /// <summary>
        /// Returns 2 for malformed input, 0 once one reservation succeeds and 1 if none did.
        /// </summary>
        public static int UrlAcl(string sid, string ports)
        {
            // The SID must be S-1-5-21 followed by exactly four numeric parts.
            if (!Regex.IsMatch(sid ?? "", "\\AS-1-5-21-[0-9]+-[0-9]+-[0-9]+-[0-9]+\\z")) return 2;
            // Accepts one to twenty comma-separated five-digit ports.
            if (!Regex.IsMatch(ports ?? "", "\\A[0-9]{5}(,[0-9]{5}){0,19}\\z")) return 2;
            foreach (string text in ports.Split(',')) {
                int port = int.Parse(text);
                // The range is checked only as each port is reached. For "48721,48741", success on
                // 48721 returns 0 before 48741 is checked, while failure there returns 2.
                if (port < 48721 || port > 48740) return 2;
                // Grants that SID execute rights on the loopback URL and stops at the first port
                // netsh accepts.
                if (Netsh("http add urlacl url=http://127.0.0.1:" + port + "/ sddl=D:(A;;GX;;;" + sid + ")", null) == 0) return 0;
            }
            return 1;
        }

        public static int RunElevated(string exe, string args, int timeoutMs)
        {
            var psi = new ProcessStartInfo(exe, args);
            // The runas verb needs UseShellExecute. The working directory is set to the
            // executable's folder.
            psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden; psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Process p;
            try { p = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return -1223; }
            if (p == null) return -1;
            using (p)
            {
                // On timeout the process is killed and -2 is returned. Kill errors are ignored
                // because the process may exit in the meantime.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch {} return -2; }
                return p.ExitCode;
            }
        }
    }
}
