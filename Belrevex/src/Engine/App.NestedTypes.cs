/*
 * Defines nested data holders inside the partial App class: plain field containers, two exceptions
 * that carry extra detail, and one class laid out for native interop. Almost none have behaviour
 * of their own. Their only logic is computing the interop size, decoding bytes to text, and
 * defaulting some fields to empty values so readers can skip null checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        private sealed class AccRow
        {
            public string Date;
            public string Key;
            public string Type;
            public string Desc;
            public string Doc;
            public double Debit;
            public double Credit;
        }

        private sealed class BarcodeHit42
        {
            /// <summary>
            /// All four strings start as "", so a hit with missing details still compares and
            /// concatenates without null checks.
            /// </summary>
            public string Name = "";
            public string Brand = "";
            public string Quantity = "";
            public string Source = "";
        }

        private sealed class NvError : Exception
        {
            public int Status;
            public string Code;

            /// <summary>
            /// The message goes to the base Exception, while Status and Code stay as separate
            /// fields that a catch block can branch on.
            /// </summary>
            public NvError(int s, string c, string m) : base(m)
            {
                Status = s;
                Code = c;
            }
        }

        private sealed class EaJob106
        {
            public string SaleId;
            public string Uuid;
            public string User;
            public string Number;
            public string RUuid;
            public string Error;
        }

        private sealed class KasaInvite37
        {
            public string Hash;
            public DateTime Expires;
        }

        private sealed class KasaConnectError37 : Exception
        {
            public KasaConnectError37(string m) : base(m)
            {
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in declared order for marshaling; CharSet.Auto
        /// changes nothing here because the class has no string fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private sealed class MemStatus85
        {
            /// <summary>
            /// Each new instance stores its own marshaled size: two uints (8 bytes) then seven
            /// ulongs (56 bytes) give 64, with the first ulong already aligned at offset 8.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MemStatus85));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        private sealed class MpResponse
        {
            public int Status;
            public string Text = "";
        }

        private sealed class MobileSession
        {
            public string DeviceId;
            public string UserId;
            public int PwVersion;
            public DateTime Expires;
        }

        private sealed class MobileInvite
        {
            public string Hash;
            public string UserId;
            public string App;
            public DateTime Expires;
            public string PinHash = "";
        }

        private sealed class MpBin
        {
            public int Status;

            /// <summary>
            /// Decodes Bytes as UTF-8 on every read without caching; with the default empty array
            /// this yields "", but if Bytes is set to null, GetString throws ArgumentNullException.
            /// </summary>
            public string Text
            {
                get { return System.Text.Encoding.UTF8.GetString(Bytes); }
            }

            public byte[] Bytes = new byte[0];
        }

        private sealed class OkcJob39
        {
            public string SaleId;
            public Task<OkcResult39> Task;
            public CancellationTokenSource Cts;
            public DateTime Started;
            public int TimeoutSec;
        }

        private sealed class OnlineJob99
        {
            public string Mk;
            public JObj Conf;
            public List<JObj> Got;
            public string Error;
        }

        private sealed class QrJob
        {
            public string Key;
            public string Hash;
            public JObj Body;
            public Dictionary<string, byte[]> Images;
            public bool Manual;
            /// <summary>
            /// Volatile makes a write to Done visible to another thread reading it, and its release
            /// semantics mean Result and Error written before Done are seen once Done reads true.
            /// </summary>
            public volatile bool Done;
            public JObj Result;
            public string Error = "";
        }

        public sealed class RBalanceLine
        {
            public string ProductId;
            public string Name;
            public string Unit;
            /// <summary>
            /// These three are typed object, so they may hold any boxed value and must be converted
            /// before arithmetic, unlike the decimal fields below.
            /// </summary>
            public object UnitPrice;
            public object Vat;
            public object Qty;
            public decimal PaidQty;
            public decimal RemainingQty;
            public decimal PaidGross;
            public decimal RemainingGross;
        }

        public sealed class RBalance
        {
            public decimal Total;
            public decimal Paid;
            public decimal Remaining;
            public decimal Advance;
            public decimal DiscountRemaining;
            public decimal GrossRemaining;
            public List<JObj> Payments;
            /// <summary>
            /// Lines starts as an empty list and can be iterated at once, while Payments has no
            /// initializer and stays null until assigned.
            /// </summary>
            public List<RBalanceLine> Lines = new List<RBalanceLine>();
        }

        public sealed class Discount
        {
            public string Mode;
            public double Value;
            public double Percent;
            public double Amount;
            public double Total;
        }

        private sealed class TermSession
        {
            public string DeviceId;
            public int PinVersion;
            public string PinHash;
            public DateTime Expires;
        }

        private sealed class Invite
        {
            public string Hash;
            public DateTime Expires;
        }
    }
}
