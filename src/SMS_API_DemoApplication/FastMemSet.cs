using System;
using System.Runtime.InteropServices;

namespace SMS_API_DemoApplication
{
    /// <summary>
    /// Fills unmanaged memory through the C runtime's memset.
    /// </summary>
    internal static class FastMemSet
    {
        /// <summary>
        /// Sets count bytes at dest to value.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MemSet(IntPtr dest, int value, IntPtr count);
    }
}
