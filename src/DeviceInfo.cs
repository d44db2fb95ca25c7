/*
 * Searches the driver store recursively for matching .inf files and reads a vendor ID, product ID
 * and interface GUID from each. GetDeviceInfo gets the paths from GetFilesMostDeep, then fills
 * three parallel arrays by calling GetDriverInfo once per path. Parsing takes fixed-width text
 * right after the first "VID_", the first "PID_" and the first "{" following
 * "DeviceInterfaceGUIDs".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections.Specialized;

namespace CMOS_USB_DemoApplication
{
    internal class DeviceInfo
    {
        public static void GetDeviceInfo(out ushort[] VID, out ushort[] PID, out string[] GUID)
        {
            string[] InfFiles = GetFilesMostDeep(@"C:\Windows\System32\DriverStore\FileRepository", "*IntraOralXrayImageSensor.inf");

            // The arrays share indexes, so slot i of each describes the same file; when no file
            // matches, all three stay empty.
            VID  = new ushort[InfFiles.Length];
            PID  = new ushort[InfFiles.Length];
            GUID = new string[InfFiles.Length];

            int i = 0;
            foreach (string InfFile in InfFiles)
            {
                GetDriverInfo(InfFile, out VID[i], out PID[i], out GUID[i]);
                i++;
            }
        }

        private static string[] GetFilesMostDeep(string stRootPath, string stPattern)
        {
            StringCollection scFiles = new StringCollection();
            // Files of a directory come before those of its subdirectories, giving depth-first
            // order.
            foreach (string stFile in Directory.GetFiles(stRootPath, stPattern))
            {
                scFiles.Add(stFile);
            }
            foreach (string stDirectory in Directory.GetDirectories(stRootPath))
            {
                string[] stSubFiles = GetFilesMostDeep(stDirectory, stPattern);
                if (stSubFiles != null)
                {
                    scFiles.AddRange(stSubFiles);
                }
            }

            string[] stReturn = new string[scFiles.Count];
            scFiles.CopyTo(stReturn, 0);
            return stReturn;
        }

        private static void GetDriverInfo(string strFilePath, out ushort VID, out ushort PID, out string GUID)
        {
            Encoding enc = Encoding.GetEncoding("shift_jis");
            string strDriver = File.ReadAllText(strFilePath, enc);

            // Thirty-six characters is a GUID's hyphenated form without braces.
            string strGui = strDriver.Substring(strDriver.IndexOf("{", strDriver.IndexOf("DeviceInterfaceGUIDs")) + 1, 36);
            string strVID = strDriver.Substring(strDriver.IndexOf("VID_") + 4, 4);
            string strPID = strDriver.Substring(strDriver.IndexOf("PID_") + 4, 4);

            // Four hex digits parse through Int32, e.g. "1A2B" gives 6699, and never exceed
            // 0xFFFF.
            VID  = Convert.ToUInt16(Convert.ToInt32(strVID, 16));
            PID  = Convert.ToUInt16(Convert.ToInt32(strPID, 16));
            GUID = strGui;
        }
    }
}
