using System;
using System.IO;
using System.Text;
using CMOS_USB_DemoApplication;
using Xunit;

namespace S11684S11685.Tests
{
    /// <summary>
    /// On Linux the driver store path "C:\Windows\System32\DriverStore\FileRepository" is one folder
    /// name relative to the current directory, so each test builds it in a fresh temp folder.
    /// </summary>
    public class DeviceInfoTests : IDisposable
    {
        private const string DriverStore = @"C:\Windows\System32\DriverStore\FileRepository";
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DeviceInfoTests()
        {
            Directory.CreateDirectory(Path.Combine(root, DriverStore));
            Environment.CurrentDirectory = root;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(root, true);
        }

        private static void WriteInf(string folder, string name, string vid, string pid, string guid)
        {
            Directory.CreateDirectory(folder);
            string text = "; センサー ドライバ\r\n[Devices]\r\n%DeviceName% = USB_Install, USB\\VID_" + vid + "&PID_" + pid + "\r\n" +
                          "[Dev_AddReg]\r\nHKR,,DeviceInterfaceGUIDs,0x10000,\"{" + guid + "}\"\r\n";
            File.WriteAllText(Path.Combine(folder, name), text, Encoding.GetEncoding("shift_jis"));
        }

        [Fact]
        public void GetDeviceInfo_ReadsEveryDriverFileInTheStoreAndItsSubfolders()
        {
            string store = Path.Combine(root, DriverStore);
            WriteInf(store, "SmallIntraOralXrayImageSensor.inf", "0661", "4700", "6C477250-0AED-44a8-95B7-992DCA6C7CB9");
            WriteInf(Path.Combine(store, "large.inf_amd64"), "LargeIntraOralXrayImageSensor.inf", "1A2B", "47FF", "0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9");
            File.WriteAllText(Path.Combine(store, "other.inf"), "VID_FFFF&PID_FFFF");

            ushort[] vid, pid;
            string[] guid;
            DeviceInfo.GetDeviceInfo(out vid, out pid, out guid);

            Assert.Equal(new ushort[] { 0x0661, 0x1A2B }, vid);
            Assert.Equal(new ushort[] { 0x4700, 0x47FF }, pid);
            Assert.Equal(new[] { "6C477250-0AED-44a8-95B7-992DCA6C7CB9", "0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9" }, guid);
        }

        [Fact]
        public void GetDeviceInfo_WithoutSensorDriverGivesEmptyLists()
        {
            ushort[] vid, pid;
            string[] guid;
            DeviceInfo.GetDeviceInfo(out vid, out pid, out guid);

            Assert.Empty(vid);
            Assert.Empty(pid);
            Assert.Empty(guid);
        }
    }
}
