/*
 * Declares native entry points in mil.dll, kernel32, ws2_32, msvcrt and mbedtls.dll, and adds thin
 * wrappers that fill in fixed arguments so callers pass fewer parameters. The wrappers fill in
 * M_DEFAULT, a destination size of 200, or a bool mapped to 1 or 0. It also formats a network
 * adapter's physical address as dash-separated hex text. No state is shared between members; each
 * wrapper simply forwards to its extern.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Security;
using System.Management;

internal partial class Module1 {

    /// <summary>
    /// The new system id is written through SystemIdPtr, so the caller must pass a pointer to a
    /// writable long; the id is later handed to MsysFree.
    /// </summary>
    [DllImport("mil.dll", EntryPoint = "MsysAllocW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long MsysAllocW(long ContextAppId, char* SystemDescriptor, long SystemNum, long InitFlag, long* SystemIdPtr);

    [DllImport("kernel32.dll", EntryPoint = "WaitForMultipleObjects", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint WaitForMultipleObjects(uint Count, void** Handles, int WaitAll, uint Milliseconds);

    [DllImport("mil.dll", EntryPoint = "MappInquire", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long MappInquire(long ContextAppId, long InquireType, void* UserVarPtr);

    [DllImport("mil.dll", EntryPoint = "MappControl", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void MappControl(long ContextAppId, long ControlType, long ControlFlag);

    [DllImport("mil.dll", EntryPoint = "MappAllocW", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long MappAllocW(char* ServerDescriptor, long InitFlag, long* ContextAppIdPtr);

    [DllImport("mil.dll", EntryPoint = "MappFree", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void MappFree(long ContextAppId);

    [DllImport("mil.dll", EntryPoint = "MsysFree", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void MsysFree(long SystemId);

    /// <summary>
    /// Converts a 32-bit value from network (big-endian) byte order to host order; ntohs below does
    /// the same for 16-bit values.
    /// </summary>
    [DllImport("ws2_32.dll", EntryPoint = "ntohl", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint ntohl(uint NetLong);

    [DllImport("ws2_32.dll", EntryPoint = "ntohs", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort ntohs(ushort NetShort);

    /// <summary>
    /// Compares two null-terminated wide strings ignoring case; zero means equal, and the sign
    /// gives the ordering.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "_wcsicmp", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _wcsicmp(char* String1, char* String2);

    [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint Milliseconds);

    [DllImport("mbedtls.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int mbstowcs_s(ulong* PtNumOfCharConverted, char* Dest, ulong DestSize, sbyte* Source, ulong MaxCount);

    /// <summary>
    /// The destination size is always passed as 200, so _Dest must point to a buffer of at least
    /// 200 chars.
    /// </summary>
    internal static unsafe int ConvertMbsToWideBuffer(ulong* _PtNumOfCharConverted, char* _Dest, sbyte* _Source, ulong _MaxCount) {
        return mbstowcs_s(_PtNumOfCharConverted, _Dest, 200, _Source, _MaxCount);
    }

    /// <summary>
    /// These overloads always supply the same fixed first argument, M_DEFAULT, so callers cannot
    /// choose a different context or application id.
    /// </summary>
    internal static unsafe long MsysAllocW(char* SystemDescriptor, long SystemNum, long InitFlag, long* SystemIdPtr) {
        return MsysAllocW(M_DEFAULT, SystemDescriptor, SystemNum, InitFlag, SystemIdPtr);
    }

    /// <summary>
    /// A TimeOut of -1 cast to uint becomes 0xFFFFFFFF, which Win32 treats as an infinite wait;
    /// Size and TimeOut are truncated to 32 bits.
    /// </summary>
    internal static unsafe long MilWaitForMultipleObjects(long Size, void** Handle, bool WaitAll, long TimeOut) {
        return WaitForMultipleObjects((uint)Size, Handle, WaitAll ? 1 : 0, (uint)TimeOut);
    }

    internal static unsafe long MappInquire(long InquireType, void* UserVarPtr) {
        return MappInquire(M_DEFAULT, InquireType, UserVarPtr);
    }

    internal static void MappControl(long ControlType, long ControlFlag) {
        MappControl(M_DEFAULT, ControlType, ControlFlag);
    }

    /// <summary>
    /// Bytes {0x00, 0x1A, 0x2B} become "00-1A-2B". An address with no bytes gives an empty string,
    /// while a failure such as a null Addr gives null.
    /// </summary>
    internal static string ConvertPhysAddrToString(PhysicalAddress Addr) {
        string PhysAddrString = null;
        try {
            byte[] AddrBytes = Addr.GetAddressBytes();
            PhysAddrString = "";

            for (int i = 0; i < AddrBytes.GetLength(0); i++) {
                byte byt = AddrBytes[i];
                PhysAddrString += byt.ToString("X2");
                // The dash goes only between bytes, so none trails the last pair.
                if (i < AddrBytes.GetLength(0) - 1) {
                    PhysAddrString += "-";
                }
            }
        } catch (System.Exception ex) {
            // Failures are only logged under the "NorveRen" source and never rethrown.
            EventLog.WriteEntry("NorveRen", ex.ToString(), EventLogEntryType.Error);
        }
        // Callers must handle null, because the exception path logs the failure and returns
        // without a string.
        return PhysAddrString;
    }
}
