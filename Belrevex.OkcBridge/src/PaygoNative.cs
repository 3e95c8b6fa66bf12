/*
 * Loads the vendor's terminal assembly from a folder and calls its methods by name through
 * reflection. Call converts each loosely typed argument to the parameter's real type and builds
 * structs from flat dictionaries through Make. After the call, Flat copies every by-ref parameter
 * back into one string dictionary keyed as "field.subfield". PaygoCodes holds the numeric result
 * codes and turns them into Turkish texts for the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Belrevex.OkcBridge
{
    /// <summary>
    /// PAYGO_OKC.dll kütüphanesini yansıma ile yükler ve metotlarını adlarıyla çağırır.
    /// Sözlük olarak gelen argümanlar parametrenin yapı tipine dönüştürülür; çağrıdan
    /// sonra ref parametreler "alan.altalan" anahtarlı bir sözlüğe düzleştirilir.
    /// </summary>
    public sealed class PaygoNative : IPaygoApi
    {
        private readonly object _obj;
        private readonly Type _t;

        public PaygoNative(string dir)
        {
            Assembly a = Assembly.LoadFrom(Path.Combine(dir, "PAYGO_OKC.dll"));
            _t = a.GetType("PAYGO_OKC.PAYGO_OKC", true);
            // Creates the library's instance once, passing false to its one-argument constructor;
            // every Call uses this same instance.
            _obj = Activator.CreateInstance(_t, new object[] { false });
        }

        public int Call(string method, object[] a, out Dictionary<string, string> rsp)
        {
            // Only public instance methods are found; an unknown name throws
            // MissingMethodException before any argument is converted.
            MethodInfo m = _t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public);
            if (m == null) throw new MissingMethodException("PAYGO_OKC", method);
            ParameterInfo[] pi = m.GetParameters();
            var args = new object[pi.Length];

            // ref alanlar Dictionary olarak gelir: parametrenin gerçek struct'ına dönüştür
            for (int i = 0; i < pi.Length; i++)
            {
                // For ref and out parameters, the element type is used, so a struct passed by ref
                // is built as the struct itself.
                Type pt = pi[i].ParameterType.IsByRef ? pi[i].ParameterType.GetElementType() : pi[i].ParameterType;
                // Missing trailing arguments are treated as null and get the defaults below.
                object v = i < a.Length ? a[i] : null;
                if (v is Dictionary<string, string>)
                {
                    args[i] = Make(pt, (Dictionary<string, string>)v, "");
                }
                else if (pt == typeof(string)) args[i] = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
                else if (pt == typeof(int)) args[i] = v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                else if (pt == typeof(bool)) args[i] = v != null && Convert.ToBoolean(v);
                else if (pt.IsEnum) args[i] = Enum.ToObject(pt, v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture));
                else if (pt.IsValueType) args[i] = v == null ? Activator.CreateInstance(pt) : (pt.IsInstanceOfType(v) ? v : Convert.ChangeType(v, pt, CultureInfo.InvariantCulture));
                else args[i] = v;
            }

            object rc;
            try { rc = m.Invoke(_obj, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }

            rsp = new Dictionary<string, string>();
            for (int i = 0; i < pi.Length; i++)
                if (pi[i].ParameterType.IsByRef && args[i] != null) Flat(args[i], "", rsp, 0);

            // A method that returns void or a non-int value is reported as 0.
            return rc is int ? (int)rc : 0;
        }

        /// <summary>
        /// Fills the public fields of a new t from dictionary keys built as pre + field name. A
        /// nested struct field "header" reads keys such as "header.no".
        /// </summary>
        private static object Make(Type t, Dictionary<string, string> d, string pre)
        {
            object o = Activator.CreateInstance(t);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                string key = pre + f.Name;
                string v;
                // Missing string fields become "", so the library never receives null strings.
                if (f.FieldType == typeof(string)) f.SetValue(o, d.TryGetValue(key, out v) ? v : "");
                else if (f.FieldType == typeof(int))
                {
                    int n;
                    // Int fields keep their default 0 when the key is missing or not an integer;
                    // fields of other primitive or enum types are left at their default.
                    if (d.TryGetValue(key, out v) && int.TryParse(v, out n)) f.SetValue(o, n);
                }
                else if (f.FieldType.IsValueType && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum)
                    f.SetValue(o, Make(f.FieldType, d, key + "."));
            }
            return o;
        }

        private static void Flat(object o, string pre, Dictionary<string, string> d, int depth)
        {
            // The depth cap flattens at most three levels of nested structs; deeper fields are
            // left out.
            if (o == null || depth > 2) return;
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = f.GetValue(o);
                if (v == null) continue;
                Type t = f.FieldType;
                // Reference-type fields other than string, such as arrays, are skipped, because
                // only value types recurse.
                if (t == typeof(string) || t.IsPrimitive || t.IsEnum) d[pre + f.Name] = Convert.ToString(v, CultureInfo.InvariantCulture);
                else if (t.IsValueType) Flat(v, pre + f.Name + ".", d, depth + 1);
            }
        }
    }

    /// <summary>Sözleşmedeki hata kodları.</summary>
    public static class PaygoCodes
    {
        public const int NoReply = 998;

        public const int Ok = 0, Fail = 1, NoPaper = 2, InSaleMode = 3, InAdminMode = 4;
        public const int NotEcho = 5, RemainAmount = 6, NotCloseDoc = 9, BankDisabled = 10;
        public const int BadPayment = 11, NotClearZ = 12, CounterOver = 13, Password = 203;

        /// <summary>
        /// Document states are a separate code space from the result codes, so DocClosed shares the
        /// value 1 with Fail.
        /// </summary>
        public const int DocClosed = 1, DocVoided = 2, DocOpened = 3, DocWaitClose = 4, DocLost = 5;

        /// <summary>
        /// The communication layer counts both 0 and 1 as a completed exchange; a 1 is then read as
        /// a register result through Ecr.
        /// </summary>
        public static bool CommOk(int rc) { return rc == Ok || rc == Fail; }

        public static string Comm(int rc)
        {
            switch (rc)
            {
                case Ok: case Fail: return "tamam";
                case 61: return "cihaz isteği kabul etmedi";
                case 72: return "cihaz cevap vermedi (cihaz satış ekranında değil ya da servis menüsünde olabilir)";
                case 73: return "cihaz eşleşme isteğini kabul etmedi";
                case 92: return "cihaz mesajı reddetti (NACK)";
                case 101: return "COM portu açılamadı (başka bir programda açık olabilir)";
                case 104: return "COM portu atanmadı";
                case -1: return "cihaz isteği reddetti";
                case -2: case -3: return "cihazdan bozuk yanıt geldi";
                case -4: case -7: case -8: return "cihaz yanıt vermedi (zaman aşımı)";
                case -5: return "sistem hatası";
                case -6: return "bağlantı açık değil";
                case -9: return "kütüphane kaydı hatası";
                case -10: return "erişim reddedildi";
                case -11: case -12: return "yanıt çözümlenemedi";
                case -13: case -14: case -17: case -19: case -20: return "şifreleme / sertifika doğrulaması başarısız (eşleştirmeyi yenileyin)";
                case -15: return "cihaz mesajı kabul etmedi (NAK)";
                case -16: return "cihaz sertifikasının süresi dolmuş";
                case -18: return "cihaz yazılım sürümü uyumsuz";
                // Unlisted communication codes keep their number in the text so they can still be
                // identified.
                default: return "iletişim hatası " + rc;
            }
        }

        public static string Ecr(int e)
        {
            switch (e)
            {
                case Ok: return "tamam";
                case Fail: return "işlem cihazda yapılamadı";
                case NoPaper: return "yazarkasada kâğıt yok";
                case InSaleMode: return "cihaz satış modunda; bu işlem için yönetici moduna geçilmeli";
                case InAdminMode: return "cihaz yönetici modunda; satış moduna geçirin";
                case NotEcho: return "cihazla oturum açılmamış";
                case RemainAmount: return "ödenmemiş tutar kaldı";
                case 7: return "kalem zaten iptal edilmiş";
                case 8: return "düzeltme zaten yapılmış";
                case NotCloseDoc: return "cihazda kapatılmamış bir belge var";
                case BankDisabled: return "banka uygulaması kapalı (servis modundan etkinleştirilmeli)";
                case BadPayment: return "ödeme türü geçersiz";
                case NotClearZ: return "Z raporu alınması gerekiyor";
                case CounterOver: return "oturum sayacı doldu";
                case Password: return "şifre hatalı";
                case NoReply: return "cihazdan yanıt alınamadı";
                default: return "cihaz hata kodu " + e;
            }
        }
    }
}
