/*
 * The WINTRUST_FILE_INFO and WINTRUST_DATA blocks that AuthenticodeValid (App.CourierLabelsCards.cs) marshals for
 * WinVerifyTrust, laid out field for field as wintrust.h declares them.
 */
using System;
using System.Runtime.InteropServices;

namespace Belrevex.Engine
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WtFile
    {
        public int cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string path;
        public IntPtr hFile;
        public IntPtr knownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WtData
    {
        public int cbStruct;
        public IntPtr policyCallbackData;
        public IntPtr sipClientData;
        /// <summary>dwUIChoice: 2 shows no UI.</summary>
        public int ui;
        /// <summary>fdwRevocationChecks: 0 checks nothing extra.</summary>
        public int revoke;
        /// <summary>dwUnionChoice: 1 means file points to a WtFile.</summary>
        public int choice;
        public IntPtr file;
        public int stateAction;
        public IntPtr stateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string urlReference;
        /// <summary>dwProvFlags.</summary>
        public int prov;
        public int uiContext;
        public IntPtr signatureSettings;
    }
}
