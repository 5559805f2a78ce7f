using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace TordaRex
{
    // `--verify-signature FILE PIN`: Windows must trust FILE's Authenticode signature and its signer must carry PIN.
    internal static class Authenticode
    {
        /// <summary>
        /// Field order must match the native structure, because Size is taken from Marshal.SizeOf
        /// and passed to the callee.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string Path;
            public IntPtr Handle, KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData, SipClientData;
            public uint UiChoice, RevocationChecks, UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData, UrlReference;
            public uint ProviderFlags, UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        internal static void Verify(string path, string publisherPin)
        {
            // The one full path is used both for WinVerifyTrust and for reading the signer, so
            // both look at the same file.
            path = System.IO.Path.GetFullPath(path);
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            var file = new FileInfo { Size = (uint)Marshal.SizeOf(typeof(FileInfo)), Path = path };
            // TrustData holds only a pointer to this unmanaged copy. The finally releases the
            // marshalled path string, then the block.
            IntPtr fileData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            try
            {
                Marshal.StructureToPtr(file, fileData, false);
                // No UI, no revocation lookup, a file; verify, then close the state.
                var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, File = fileData, StateAction = 1 };
                int status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // StateAction 2 releases the state kept by the first call. It runs before the
                // status check, so a refused file still closes it.
                data.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                if (status != 0) throw new SecurityException("Authenticode signature not trusted");
            }
            finally
            {
                Marshal.DestroyStructure(fileData, typeof(FileInfo));
                Marshal.FreeHGlobal(fileData);
            }
            // The pin is compared only after Windows trusts the signature; a trusted file from
            // another signer is still refused.
            using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                if (InstallerPublisherTrust.CertificatePin(certificate) != publisherPin)
                    throw new SecurityException("Unexpected signature publisher");
        }
    }
}
