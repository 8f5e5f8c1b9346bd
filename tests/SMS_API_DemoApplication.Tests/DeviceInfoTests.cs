using System;
using System.IO;
using Xunit;

namespace SMS_API_DemoApplication.Tests
{
    /// <summary>
    /// Tests of DeviceInfo.GetDeviceInfo, the Start button's lookup of the sensor's driver files.
    /// Under Mono the Windows driver store path is one folder name relative to the current
    /// directory, so each test works in a temporary directory of its own.
    /// </summary>
    public class DeviceInfoTests : IDisposable
    {
        private const string DriverStore = @"C:\Windows\System32\DriverStore\FileRepository";
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DeviceInfoTests()
        {
            Directory.CreateDirectory(workDirectory);
            Directory.SetCurrentDirectory(workDirectory);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(workDirectory, true);
        }

        private static void WriteDriverFile(string folder, string name, string guid, string vid, string pid)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name),
                "[Version]\r\nSignature=\"$Windows NT$\"\r\n" +
                "[Device.NT]\r\n%DeviceName%=USB_Install, USB\\VID_" + vid + "&PID_" + pid + "\r\n" +
                "[Dev_AddReg]\r\nHKR,,DeviceInterfaceGUIDs,0x10000,\"{" + guid + "}\"\r\n");
        }

        [Fact]
        public void DriverFilesInTheStoreAndItsSubfoldersGiveEntriesInStep()
        {
            WriteDriverFile(DriverStore, "a_IntraOralXrayImageSensor.inf", "11111111-2222-3333-4444-555555555555", "0A1B", "1C2D");
            WriteDriverFile(Path.Combine(DriverStore, "sub"), "b_IntraOralXrayImageSensor.inf", "66666666-7777-8888-9999-AAAAAAAAAAAA", "3E4F", "5061");
            WriteDriverFile(DriverStore, "other.inf", "BBBBBBBB-CCCC-DDDD-EEEE-FFFFFFFFFFFF", "FFFF", "FFFF");

            UInt16[] vid;
            UInt16[] pid;
            string[] guid;
            Assert.True(DeviceInfo.GetDeviceInfo(out vid, out pid, out guid));

            Assert.Equal(new UInt16[] { 0x0A1B, 0x3E4F }, vid);
            Assert.Equal(new UInt16[] { 0x1C2D, 0x5061 }, pid);
            Assert.Equal(new[] { "11111111-2222-3333-4444-555555555555", "66666666-7777-8888-9999-AAAAAAAAAAAA" }, guid);
        }

        [Fact]
        public void NoDriverStoreGivesFalse()
        {
            UInt16[] vid;
            UInt16[] pid;
            string[] guid;
            Assert.False(DeviceInfo.GetDeviceInfo(out vid, out pid, out guid));
        }

        [Fact]
        public void DriverFileWithoutVendorIdThrows()
        {
            Directory.CreateDirectory(DriverStore);
            File.WriteAllText(Path.Combine(DriverStore, "x_IntraOralXrayImageSensor.inf"),
                "[Dev_AddReg]\r\nHKR,,DeviceInterfaceGUIDs,0x10000,\"{11111111-2222-3333-4444-555555555555}\"\r\nUSB\\PID_1C2D\r\n");

            UInt16[] vid;
            UInt16[] pid;
            string[] guid;
            Assert.Throws<FormatException>(() => DeviceInfo.GetDeviceInfo(out vid, out pid, out guid));
        }
    }
}
