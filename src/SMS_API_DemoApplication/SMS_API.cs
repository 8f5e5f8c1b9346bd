using System;
using System.Runtime.InteropServices;

namespace SMS_API_DemoApplication
{
    /// <summary>
    /// Declarations of the functions of the sensor's native library SMS_API.dll.
    /// Result codes are 0 on success; an invalid handle is -1.
    /// </summary>
    public static class SMS_API
    {
        /// <summary>
        /// Integration parameters of an X-ray capture.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UnitIntegrationParameter
        {
            public ushort Xray_Incident_Threshold;
            public ushort Xray_Integration_End_Threshold;
            public double Integration_Time;
        }

        /// <summary>
        /// Capture mode and integration parameters of an image request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UnitXrayImage
        {
            public byte Mode;
            public UnitIntegrationParameter IntegParam;
        }

        /// <summary>
        /// Serial number, firmware version and integration parameters of a sensor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UnitSensorInformation
        {
            public byte Sensor_Type;
            public ushort Lot_Serial_No;
            public ushort Firmware_Version;
            public UnitIntegrationParameter IntegParam;
        }

        [DllImport("SMS_API.dll")]
        public static extern IntPtr USB_SetVid(ushort vid, string guid);

        [DllImport("SMS_API.dll")]
        public static extern IntPtr USB_OpenDevice(ushort pid);

        [DllImport("SMS_API.dll")]
        public static extern IntPtr USB_OpenPipe(IntPtr hDevice);

        [DllImport("SMS_API.dll")]
        public static extern uint USB_CloseDevice(IntPtr hDevice);

        [DllImport("SMS_API.dll")]
        public static extern uint USB_GetSuspendTime(IntPtr hDevice, ref uint time);

        [DllImport("SMS_API.dll")]
        public static extern uint USB_SuspendDevice(IntPtr hDevice, uint time);

        [DllImport("SMS_API.dll")]
        public static extern uint USB_SetDefaultSystemSuspendTime(IntPtr hDevice, uint time);

        [DllImport("SMS_API.dll")]
        public static extern uint USB_ResumeDevice(IntPtr hDevice);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_GetSensorInformation(IntPtr hDevice, ref UnitIntegrationParameter integParam, out UnitSensorInformation sensorInformation);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_GetXrayImage(IntPtr hDevice, byte[] buffer, out ulong length, ref UnitXrayImage xrayImage);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_GetXrayCorrectionImage(IntPtr hDevice, byte[] buffer, out ulong length, ref UnitXrayImage xrayImage);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_ForceTrigAndGetDummy(IntPtr hDevice, byte[] buffer, out ulong length, ref UnitXrayImage xrayImage);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_WaitEvent(IntPtr hDevice, ref ulong eventNumber, uint timeout, IntPtr abortEvent);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_AbortBulkPipe(IntPtr hDevice);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_GetTrigPdData(IntPtr hDevice, double time, ushort[] buffer, out ulong length, ref UnitIntegrationParameter integParam);

        [DllImport("SMS_API.dll")]
        public static extern uint FENRAREL_StopTrigPdData(IntPtr hDevice, byte[] buffer, out ulong length, ref UnitIntegrationParameter integParam);
    }
}
