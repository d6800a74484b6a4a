/*
 * Declares four field-less value structs in namespace std, each with a static copy-assign method
 * that takes two pointers and has an empty body, so a call changes neither operand.
 */
using Microsoft.VisualC;
using System.Runtime.CompilerServices;

namespace std
{
    /// <summary>
    /// NativeCppClass marks the struct as an unmanaged type.
    /// </summary>
    [NativeCppClass]
    [MiscellaneousBits(64)]
    [DebugInfoInPDB()]
    internal struct NativeValueA
    {
        public unsafe static void CopyAssignA(NativeValueA* _0,
                                              NativeValueA* _1)
        {
        }
    }

    [NativeCppClass]
    [MiscellaneousBits(64)]
    [DebugInfoInPDB()]
    internal struct NativeValueB
    {
        public unsafe static void CopyAssignB(NativeValueB* _0,
                                              NativeValueB* _1)
        {
        }
    }


    [NativeCppClass]
    [MiscellaneousBits(64)]
    [DebugInfoInPDB()]
    internal struct NativeValueD
    {
        public unsafe static void CopyAssignD(NativeValueD* _0,
                                              NativeValueD* _1)
        {
        }
    }

    [NativeCppClass]
    [MiscellaneousBits(64)]
    [DebugInfoInPDB()]
    internal struct NativeValueC
    {
        /// <summary>
        /// As with the other three, callers need an unsafe context to pass the pointers.
        /// </summary>
        public unsafe static void CopyAssignC(NativeValueC* _0,
                                              NativeValueC* _1)
        {
        }
    }
}
