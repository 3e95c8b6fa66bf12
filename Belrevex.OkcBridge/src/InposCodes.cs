/*
 * Names the integer codes the İnpos library reports, in three separate sets: call errors, device
 * (ECR) screen states and sale states, plus payment type values. Error and Ecr turn a code into
 * Turkish text for display, and each falls back to the bare number for codes it does not know. The
 * sets reuse the same numbers, so 6 is both InvalidEcrState and EcrSaleWithInvoice. A code must
 * therefore go to the function that matches the call that produced it.
 */
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace Belrevex.OkcBridge {
    /// <summary>İnpos kütüphanesi hata ve durum kodları.</summary>
    public static class InposCodes {
        // --- hatalar ---
        public const int NoError         = 0;
        public const int NotInitialized  = 1;
        public const int Connection      = 2;
        public const int InvalidEcrState = 6;
        public const int InvalidSaleState = 7;
        public const int InvalidOperation = 8;
        public const int NoPaper          = 9;
        public const int PairingError     = 10;
        public const int EncryptionError  = 11;
        public const int PacketError      = 12;
        public const int AppHashError     = 13;

        // --- cihaz durumları ---
        public const int EcrInit                    = 0;
        public const int EcrIdle                    = 1;
        public const int EcrNotUsable               = 2;
        public const int EcrError                   = 3;
        public const int EcrLogin                   = 4;
        public const int EcrSale                    = 5;
        public const int EcrSaleWithInvoice         = 6;
        public const int EcrMainMenu                = 7;
        public const int EcrReports                 = 8;
        public const int EcrZRequired               = 9;
        public const int EcrMerchantSlip            = 10;
        public const int EcrCardCheck               = 11;
        public const int EcrPaymentApp              = 12;
        public const int EcrCardCanceled            = 13;
        public const int EcrMealSelect              = 14;

        /// <summary>
        /// Sale states are numbered separately from the ECR states above. Values not listed here,
        /// such as 2 to 5, have no name in this class.
        /// </summary>
        public const int SaleIdle       = 0;
        public const int SaleInput      = 1;
        public const int SaleWaitTx     = 6;
        public const int SaleLimit1     = 7;
        public const int SaleLimit2     = 8;
        public const int SaleBadSection = 10;
        public const int SaleBadVat     = 11;
        public const int SaleNoSection  = 12;
        public const int SaleNoVat      = 13;
        public const int SaleBadAmount  = 14;
        public const int SaleFinal      = 15;

        /// <summary>Ödeme tipi.</summary>
        public const int PayCard = 0, PayCash = 1, PayMeal = 2;

        /// <summary>
        /// NoError has no case, so Error(0) returns "İnpos hata kodu 0" and the text is only
        /// meaningful for non-zero results.
        /// </summary>
        public static string Error(int e) {
            switch (e) {
                case NotInitialized:    return "Cihaz bağlantısı kurulmadı";
                case Connection:        return "Cihazla bağlantı koptu ya da kurulamadı";
                // Codes 3, 4, 5, 15 and 17 have no named constant in this class, so they are
                // matched by their literal value; 3 and 4 share one message.
                case 3:
                case 4:                 return "Geçersiz bilgi gönderildi";
                case 5:                 return "Cihaz yanıtı okunamadı";
                case InvalidEcrState:   return "Cihaz bu işlem için uygun ekranda değil";
                case InvalidSaleState:  return "Satış bu işlem için uygun durumda değil";
                case InvalidOperation:  return "Cihaz işlemi kabul etmedi";
                case NoPaper:           return "Yazarkasada kâğıt yok";
                case PairingError:      return "Eşleşme hatası (cihazla yeniden eşleştirin)";
                // EncryptionError and PacketError fall through to one message, which, like
                // PairingError's, sends the user to re-pairing.
                case EncryptionError:
                case PacketError:       return "Güvenli bağlantı hatası (cihazla yeniden eşleştirin)";
                case AppHashError:      return "Uygulama doğrulanamadı: Yazarkasa Bağlantısı programı güncellendiyse İnpos eşleştirme aracıyla yeniden eşleştirin";
                case 15:                return "Rapor yazdırılamadı";
                case 17:                return "TSM bağlantı hatası";
                // Unknown codes keep their number in the text, e.g. Error(42) returns "İnpos hata
                // kodu 42".
                default:                return "İnpos hata kodu " + e;
            }
        }

        /// <summary>
        /// Returns a lower-case phrase describing the screen state rather than a full sentence;
        /// unknown states give "durum " plus the number, e.g. Ecr(20) returns "durum 20".
        /// </summary>
        public static string Ecr(int s) {
            switch (s) {
                case EcrInit:           return "açılıyor";
                case EcrIdle:           return "satışa hazır";
                case EcrNotUsable:      return "kullanılamaz durumda (servis gerekli olabilir)";
                case EcrError:          return "hata ekranında";
                case EcrLogin:          return "kasiyer girişi ekranında";
                case EcrSale:           return "satış ekranında";
                case EcrSaleWithInvoice:return "faturalı satış ekranında";
                case EcrMainMenu:       return "ana menüde";
                case EcrReports:        return "raporlar ekranında";
                case EcrZRequired:      return "Z raporu bekliyor";
                case EcrMerchantSlip:   return "iş yeri nüshası basıyor";
                case EcrCardCheck:      return "takılı kart kontrolünde";
                case EcrPaymentApp:     return "ödeme uygulamasında";
                case EcrCardCanceled:   return "kart ödemesi iptal edildi";
                case EcrMealSelect:     return "yemek kartı seçiminde";
                default:                return "durum " + s;
            }
        }
    }
}
