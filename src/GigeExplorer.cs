using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The kinds of MIL system the explorer allocates for GigE cameras; each value indexes its MIL
/// system descriptor in Module1.BoardDescriptors.
/// </summary>
internal enum enBoardType {
    GigeVision = 0
}

internal struct CGigeSystem {
    public enBoardType BoardType;
    public long SystemNum;
    public long SystemId;
}

internal struct CGigeCamera {
    public enBoardType BoardType;
    public int SystemNum;
    public uint MacHigh;
    public uint MacLow;
    public uint IpAddress;
}

/// <summary>
/// The GigE explorer: lives in unmanaged memory and is only reached through the Module1 statics
/// below. Lock holds a GCHandle to the object taken by LockExplorer.
/// </summary>
internal unsafe struct CGigeExplorer {
    public IntPtr Lock;
    public long MilApplication;
    public CGigeSystem* Systems;
    public int SystemCount;
    public CGigeCamera* Cameras;
    public int CameraCount;
    public bool DebugMode;
    public bool StreamEnabled;
    public CGigeCamera LostCamera;
}

internal partial class Module1 {

    internal const long M_NULL = 0L;
    internal const long M_DEFAULT = 268435456L;

    // Control and inquiry codes of the GigE explorer; stubs/mil/mil.c uses the same numbers.
    // The per-camera inquiries take the camera's index added to the code.
    internal const long M_GIGE_DEBUG_MODE = 0x7001L;
    internal const long M_GIGE_STREAM_ENABLED = 0x7002L;
    internal const long M_GIGE_CAMERA_COUNT = 0x7010L;
    internal const long M_GIGE_CAMERA_SYSTEM_NUM = 0x8000L;
    internal const long M_GIGE_CAMERA_MAC_HIGH = 0x9000L;
    internal const long M_GIGE_CAMERA_MAC_LOW = 0xA000L;
    internal const long M_GIGE_CAMERA_IP_ADDRESS = 0xB000L;

    internal static readonly string[] BoardDescriptors = { "M_SYSTEM_GIGE_VISION" };

    /// <summary>
    /// Creates the explorer with its MIL application and GigE systems.
    /// </summary>
    internal static unsafe CGigeExplorer* CreateExplorer() {
        CGigeExplorer* Explorer = (CGigeExplorer*)Marshal.AllocHGlobal(sizeof(CGigeExplorer));
        *Explorer = new CGigeExplorer();
        Explorer->Lock = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        fixed (char* ServerDescriptor = "M_DEFAULT") {
            MappAllocW(ServerDescriptor, M_DEFAULT, &Explorer->MilApplication);
        }
        AllocSystems(Explorer);
        return Explorer;
    }

    /// <summary>
    /// Allocates the systems of each board type on numbers 0, 1, ... until MIL answers M_NULL.
    /// </summary>
    static unsafe void AllocSystems(CGigeExplorer* Explorer) {
        foreach (enBoardType BoardType in Enum.GetValues(typeof(enBoardType))) {
            fixed (char* SystemDescriptor = BoardDescriptors[(int)BoardType]) {
                for (long SystemNum = 0; ; SystemNum++) {
                    long SystemId = M_NULL;
                    if (MsysAllocW(SystemDescriptor, SystemNum, M_DEFAULT, &SystemId) == M_NULL) {
                        break;
                    }
                    Explorer->Systems = (CGigeSystem*)Grow(Explorer->Systems, (Explorer->SystemCount + 1) * sizeof(CGigeSystem));
                    CGigeSystem* System = &Explorer->Systems[Explorer->SystemCount++];
                    System->BoardType = BoardType;
                    System->SystemNum = SystemNum;
                    System->SystemId = SystemId;
                }
            }
        }
    }

    static unsafe void* Grow(void* Block, int Size) {
        return (Block == null ? Marshal.AllocHGlobal(Size) : Marshal.ReAllocHGlobal((IntPtr)Block, (IntPtr)Size)).ToPointer();
    }

    /// <summary>
    /// Frees the MIL systems and empties the camera list.
    /// </summary>
    static unsafe void FreeSystems(CGigeExplorer* Explorer) {
        for (int i = 0; i < Explorer->SystemCount; i++) {
            MsysFree(Explorer->Systems[i].SystemId);
        }
        Marshal.FreeHGlobal((IntPtr)Explorer->Systems);
        Explorer->Systems = null;
        Explorer->SystemCount = 0;
        Marshal.FreeHGlobal((IntPtr)Explorer->Cameras);
        Explorer->Cameras = null;
        Explorer->CameraCount = 0;
    }

    internal static unsafe void LockExplorer(CGigeExplorer* Explorer) {
        Monitor.Enter(GCHandle.FromIntPtr(Explorer->Lock).Target);
    }

    internal static unsafe void UnlockExplorer(CGigeExplorer* Explorer) {
        Monitor.Exit(GCHandle.FromIntPtr(Explorer->Lock).Target);
    }

    /// <summary>
    /// Frees the systems and the camera list, then allocates the systems again.
    /// </summary>
    internal static unsafe void ResetExplorer(CGigeExplorer* Explorer) {
        FreeSystems(Explorer);
        AllocSystems(Explorer);
    }

    internal static unsafe void SetDebugMode(CGigeExplorer* Explorer, bool DebugMode) {
        Explorer->DebugMode = DebugMode;
        MappControl(M_GIGE_DEBUG_MODE, DebugMode ? 1 : 0);
    }

    internal static unsafe void SetStreamEnabled(CGigeExplorer* Explorer, bool StreamEnabled) {
        Explorer->StreamEnabled = StreamEnabled;
        MappControl(M_GIGE_STREAM_ENABLED, StreamEnabled ? 1 : 0);
    }

    /// <summary>
    /// Adds the cameras that MIL sees now and that the list does not hold yet, by MAC; listed
    /// cameras are kept.
    /// </summary>
    internal static unsafe void ScanExplorer(CGigeExplorer* Explorer) {
        long Count = 0;
        MappInquire(M_GIGE_CAMERA_COUNT, &Count);
        for (long i = 0; i < Count; i++) {
            long SystemNum = 0, MacHigh = 0, MacLow = 0, IpAddress = 0;
            MappInquire(M_GIGE_CAMERA_SYSTEM_NUM + i, &SystemNum);
            MappInquire(M_GIGE_CAMERA_MAC_HIGH + i, &MacHigh);
            MappInquire(M_GIGE_CAMERA_MAC_LOW + i, &MacLow);
            MappInquire(M_GIGE_CAMERA_IP_ADDRESS + i, &IpAddress);

            bool Listed = false;
            for (int j = 0; j < Explorer->CameraCount && !Listed; j++) {
                Listed = Explorer->Cameras[j].MacHigh == (uint)MacHigh && Explorer->Cameras[j].MacLow == (uint)MacLow;
            }
            if (Listed) {
                continue;
            }

            Explorer->Cameras = (CGigeCamera*)Grow(Explorer->Cameras, (Explorer->CameraCount + 1) * sizeof(CGigeCamera));
            CGigeCamera* Camera = &Explorer->Cameras[Explorer->CameraCount++];
            Camera->BoardType = enBoardType.GigeVision;
            for (int j = 0; j < Explorer->SystemCount; j++) {
                if (Explorer->Systems[j].SystemNum == SystemNum) {
                    Camera->BoardType = Explorer->Systems[j].BoardType;
                    break;
                }
            }
            Camera->SystemNum = (int)SystemNum;
            Camera->MacHigh = (uint)MacHigh;
            Camera->MacLow = (uint)MacLow;
            Camera->IpAddress = (uint)IpAddress;
        }
    }

    /// <summary>
    /// Records the camera that is lost; RemoveLostCamera takes it out of the list.
    /// </summary>
    internal static unsafe void SetLostCamera(CGigeExplorer* Explorer, enBoardType BoardType, int SystemNum, UInt32 CameraMacHigh, UInt32 CameraMacLow) {
        Explorer->LostCamera.BoardType = BoardType;
        Explorer->LostCamera.SystemNum = SystemNum;
        Explorer->LostCamera.MacHigh = CameraMacHigh;
        Explorer->LostCamera.MacLow = CameraMacLow;
    }

    internal static unsafe void RemoveLostCamera(CGigeExplorer* Explorer) {
        CGigeCamera* Lost = &Explorer->LostCamera;
        int Kept = 0;
        for (int i = 0; i < Explorer->CameraCount; i++) {
            CGigeCamera* Camera = &Explorer->Cameras[i];
            if (Camera->BoardType != Lost->BoardType || Camera->SystemNum != Lost->SystemNum
                || Camera->MacHigh != Lost->MacHigh || Camera->MacLow != Lost->MacLow) {
                Explorer->Cameras[Kept++] = *Camera;
            }
        }
        Explorer->CameraCount = Kept;
    }

    internal static unsafe bool IsExplorerReady(CGigeExplorer* Explorer) {
        return Explorer->MilApplication != M_NULL;
    }

    /// <summary>
    /// The explorer's destructor: frees the MIL systems and application, and with bit 1 of Flags
    /// the explorer's own memory.
    /// </summary>
    internal static unsafe void GigeDisconnect(CGigeExplorer* Explorer, int Flags) {
        FreeSystems(Explorer);
        if (Explorer->MilApplication != M_NULL) {
            MappFree(Explorer->MilApplication);
            Explorer->MilApplication = M_NULL;
        }
        GCHandle.FromIntPtr(Explorer->Lock).Free();
        if ((Flags & 1) != 0) {
            Marshal.FreeHGlobal((IntPtr)Explorer);
        }
    }
}
