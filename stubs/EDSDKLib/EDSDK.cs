// STAND-IN for the camera maker's SDK wrapper (EDSDKLib), a device library that is not part of
// these sources. It has only the members CanonSdkService calls, written from those calls, and it
// reports that no camera is attached: the SDK starts, the camera list is empty, and every call
// that needs a camera returns an error code. On Windows the real wrapper and its DLLs replace it.
using System;

namespace EDSDKLib
{
    public static class EDSDK
    {
        private const uint Ok = 0;
        private const uint NoCamera = 1;
        private static readonly IntPtr EmptyList = new IntPtr(1);

        public const uint ObjectEvent_All = 0x200;
        public const uint ObjectEvent_DirItemCreated = 0x201;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x202;
        public const uint StateEvent_All = 0x300;
        public const uint StateEvent_Shutdown = 0x301;
        public const uint CameraCommand_TakePicture = 0x0;
        public const uint CameraCommand_PressShutterButton = 0x1;

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);
        public delegate uint EdsCameraAddedHandler(IntPtr inContext);

        public enum EdsFileCreateDisposition { CreateAlways }
        public enum EdsAccess { ReadWrite }
        public enum EdsShutterButton { CameraCommand_ShutterButton_Completely = 1, CameraCommand_ShutterButton_Completely_NonAF = 2 }

        public struct EdsDeviceInfo { public string szDeviceDescription; }
        public struct EdsDirectoryItemInfo { public ulong Size; public string szFileName; }
        public struct EdsCapacity { public int NumberOfFreeClusters; public int BytesPerSector; public int Reset; }

        public static uint EdsInitializeSDK() => Ok;
        public static uint EdsTerminateSDK() => Ok;
        /// <summary>
        /// The handler is accepted but never stored or called, so a camera connected later goes
        /// unnoticed; the SDK calls this handler when a camera is plugged in.
        /// </summary>
        public static uint EdsSetCameraAddedHandler(EdsCameraAddedHandler handler, IntPtr context) => Ok;

        // An empty list: a valid handle with no children.
        public static uint EdsGetCameraList(out IntPtr list) { list = EmptyList; return Ok; }
        /// <summary>
        /// The count is always zero, whatever is connected; the SDK counts the cameras actually
        /// attached. As a result, callers that loop up to the count never reach EdsGetChildAtIndex.
        /// </summary>
        public static uint EdsGetChildCount(IntPtr list, out int count) { count = 0; return Ok; }
        public static uint EdsGetChildAtIndex(IntPtr list, int index, out IntPtr child) { child = IntPtr.Zero; return NoCamera; }
        public static uint EdsRelease(IntPtr reference) => Ok;

        public static uint EdsGetDeviceInfo(IntPtr camera, out EdsDeviceInfo info) { info = default; return NoCamera; }
        public static uint EdsSetObjectEventHandler(IntPtr camera, uint events, EdsObjectEventHandler handler, IntPtr context) => NoCamera;
        public static uint EdsSetCameraStateEventHandler(IntPtr camera, uint events, EdsStateEventHandler handler, IntPtr context) => NoCamera;
        public static uint EdsOpenSession(IntPtr camera) => NoCamera;
        public static uint EdsCloseSession(IntPtr camera) => NoCamera;
        public static uint EdsSetPropertyData(IntPtr camera, uint propertyId, int param, int size, object data) => NoCamera;
        public static uint EdsSetCapacity(IntPtr camera, EdsCapacity capacity) => NoCamera;
        public static uint EdsSendCommand(IntPtr camera, uint command, int param) => NoCamera;

        public static uint EdsGetDirectoryItemInfo(IntPtr item, out EdsDirectoryItemInfo info) { info = default; return NoCamera; }
        public static uint EdsCreateFileStream(string path, EdsFileCreateDisposition disposition, EdsAccess access, out IntPtr stream) { stream = IntPtr.Zero; return NoCamera; }
        public static uint EdsDownload(IntPtr item, ulong size, IntPtr stream) => NoCamera;
        public static uint EdsDownloadComplete(IntPtr item) => NoCamera;
        public static uint EdsDownloadCancel(IntPtr item) => NoCamera;

        public static uint EdsCreateMemoryStream(ulong size, out IntPtr stream) { stream = IntPtr.Zero; return NoCamera; }
        public static uint EdsCreateEvfImageRef(IntPtr stream, out IntPtr image) { image = IntPtr.Zero; return NoCamera; }
        public static uint EdsDownloadEvfImage(IntPtr camera, IntPtr image) => NoCamera;
        public static uint EdsGetLength(IntPtr stream, out ulong length) { length = 0; return NoCamera; }
        public static uint EdsGetPointer(IntPtr stream, out IntPtr pointer) { pointer = IntPtr.Zero; return NoCamera; }
    }
}
