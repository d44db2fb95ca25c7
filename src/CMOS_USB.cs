using System;
using System.Runtime.InteropServices;

namespace CMOS_USB_DemoApplication
{
    /// <summary>
    /// Binding to the sensor's native library CMOS_USB.dll, which must stand beside the exe.
    /// Every call returns 0 on success; the open calls return a handle, -1 when they fail.
    /// </summary>
    public static class CMOS_USB
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct UnitIntegrationParameter
        {
            public ushort Xray_Incident_Threshold;
            public ushort Xray_Integration_End_Threshold;
            public double Integration_Time;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UnitXrayImage
        {
            public byte Mode;
            public UnitIntegrationParameter IntegParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UnitSensorInformation
        {
            public byte Sensor_Type;
            public ushort Lot_Serial_No;
            public ushort Firmware_Version;
            public UnitIntegrationParameter IntegParam;
        }

        [DllImport("CMOS_USB.dll")]
        public static extern IntPtr USB_SetVid(ushort vid, string guid);

        [DllImport("CMOS_USB.dll")]
        public static extern IntPtr USB_OpenDevice(ushort pid);

        [DllImport("CMOS_USB.dll")]
        public static extern IntPtr USB_OpenPipe(IntPtr deviceHandle);

        [DllImport("CMOS_USB.dll")]
        public static extern uint USB_CloseDevice(IntPtr deviceHandle);

        [DllImport("CMOS_USB.dll")]
        public static extern uint USB_SuspendDevice(IntPtr deviceHandle, uint timeToSuspend);

        [DllImport("CMOS_USB.dll")]
        public static extern uint USB_ResumeDevice(IntPtr deviceHandle);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_AbortBulkPipe(IntPtr deviceHandle);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_GetXrayImage(IntPtr deviceHandle, byte[] buffer, out ulong bufferLength, ref UnitXrayImage xrayImage);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_GetXrayCorrectionImage(IntPtr deviceHandle, byte[] buffer, out ulong bufferLength, ref UnitXrayImage xrayImage);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_ForceTrigAndGetDummy(IntPtr deviceHandle, byte[] buffer, out ulong bufferLength, ref UnitXrayImage xrayImage);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_GetTrigPdData(IntPtr deviceHandle, double acquisitionTime, ushort[] data, out ulong length, ref UnitIntegrationParameter integParam);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_StopTrigPdData(IntPtr deviceHandle, byte[] data, out ulong length, ref UnitIntegrationParameter integParam);

        [DllImport("CMOS_USB.dll")]
        public static extern uint FENRAREL_GetSensorInformation(IntPtr deviceHandle, ref UnitIntegrationParameter integParam, out UnitSensorInformation sensorInformation);
    }
}
