using System;
using System.Runtime.InteropServices;
using System.Text;
using WinUsbSample;
using Xunit;

namespace S11684S11685.Tests
{
    public class DeviceManagementTests
    {
        private const string DevicePath = @"\\?\usb#vid_0661&pid_4700#5&1a2b3c4d&0&1#{6c477250-0aed-44a8-95b7-992dca6c7cb9}";

        /// <summary>
        /// Builds the DEV_BROADCAST_DEVICEINTERFACE that WM_DEVICECHANGE points to: the header
        /// (size, device type, reserved), the class GUID, then the name in UTF-16 with its terminator.
        /// </summary>
        private static bool MatchBroadcast(int deviceType, string name, string registeredPath)
        {
            byte[] nameBytes = Encoding.Unicode.GetBytes(name + "\0");
            int size = 12 + 16 + nameBytes.Length;
            IntPtr broadcast = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.WriteInt32(broadcast, 0, size);
                Marshal.WriteInt32(broadcast, 4, deviceType);
                Marshal.WriteInt32(broadcast, 8, 0);
                Marshal.Copy(new Guid("6C477250-0AED-44a8-95B7-992DCA6C7CB9").ToByteArray(), 0, broadcast + 12, 16);
                Marshal.Copy(nameBytes, 0, broadcast + 28, nameBytes.Length);
                return new DeviceManagement().DeviceNameMatch(broadcast, registeredPath);
            }
            finally
            {
                Marshal.FreeHGlobal(broadcast);
            }
        }

        [Fact]
        public void DeviceNameMatch_ComparesTheInterfaceNameIgnoringCase()
        {
            Assert.True(MatchBroadcast(5, DevicePath.ToUpperInvariant(), DevicePath));
            Assert.False(MatchBroadcast(5, DevicePath.Replace("pid_4700", "pid_4701"), DevicePath));
        }

        [Fact]
        public void DeviceNameMatch_IgnoresBroadcastsOfOtherDeviceTypes()
        {
            // DBT_DEVTYP_HANDLE (6) carries no interface name, whatever follows its header.
            Assert.False(MatchBroadcast(6, DevicePath, DevicePath));
        }
    }
}
