/*
 * Defines a callback type that native code can call with one raw pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace NORTAVIO
{
    /// <summary>
    /// Cdecl must match the native caller's calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void InternalOnUdpEventDelegate(IntPtr any);
}
