/*
 * Wraps the Windows data protection calls in crypt32 for byte arrays. Protect and Unprotect share
 * one Transform routine. It copies the input into unmanaged memory, calls the API, copies the
 * result back, and frees both buffers even when the call fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Stayover
{
    internal static class Vault
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Blob { public int Size; public IntPtr Data; }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr value);

        private static byte[] Transform(byte[] data, bool protect)
        {
            // The API reads from unmanaged memory, so the managed bytes are first copied into an
            // HGlobal buffer.
            Blob input = new() { Data = Marshal.AllocHGlobal(data.Length), Size = data.Length };
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);
                bool ok = protect
                    ? CryptProtectData(ref input, "Stayover session", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out Blob output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
                // Failure raises a Win32Exception that carries the system error code. The Api
                // constructor catches it when a session file cannot be decrypted.
                if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // The output buffer is allocated by the API and is released here with LocalFree
                // after its bytes are copied out.
                try { byte[] result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result; }
                finally { LocalFree(output.Data); }
            }
            finally { Marshal.FreeHGlobal(input.Data); }
        }

        public static byte[] Protect(byte[] data) => Transform(data, true);
        public static byte[] Unprotect(byte[] data) => Transform(data, false);
    }
}
