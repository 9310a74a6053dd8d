namespace IDUUDetection
{
    using System;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Text;
    using Microsoft.Win32;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Globalization;
    using DriverInfoNamespace;

    /// <summary>
    /// The class for detecting IDUU device and driver information.
    /// </summary>
    public class IduuDetection 
    {
        private const int DIGCF_PRESENT = 2;
        private const int DIGCF_ALLCLASSES = 4;
        private const int SPDIT_COMPATDRIVER = 2;
        private const int SPDRP_HARDWAREID = 1;
        private const int SPDRP_INSTALL_STATE = 34;
        private const int ERROR_NO_MORE_ITEMS = 259;
        public const string SURIDUUAppDataFolder = @"\Intel\SUR\IDUU\AppData\";
        private const string Atom = "Atom";
        private const string NA = "N/A";

        #region External code import.

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "SetupDiGetClassDevs")]
        private static extern IntPtr SetupDiGetClassDevs([In]IntPtr guid, [In]IntPtr Enumerator, [In]IntPtr hwndParent, [In]int Flags);

        [DllImport("setupapi.dll",EntryPoint = "SetupDiEnumDeviceInfo")]
        private static extern bool SetupDiEnumDeviceInfo([In]IntPtr DeviceInfoSet, [In]int MemberIndex, [In, Out]ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiEnumDriverInfo")]
        private static extern bool SetupDiEnumDriverInfo([In]IntPtr DeviceInfoSet, [In, Out]ref SP_DEVINFO_DATA DeviceInfoData, [In]int DriverType,[In]int MemberIndex, [In, Out]ref SP_DRVINFO_DATA DriverInfoData);

        [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint ="SetupDiBuildDriverInfoList")]
        private static extern bool SetupDiBuildDriverInfoList([In] IntPtr DeviceInfoSet, [In, Out] ref SP_DEVINFO_DATA DeviceInfoData, [In] int DriverType);
            
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiDestroyDriverInfoList")]
        private static extern bool SetupDiDestroyDriverInfoList([In] IntPtr DeviceInfoSet, [In, Out] ref SP_DEVINFO_DATA DeviceInfoData, [In] int DriverType );

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiDestroyDeviceInfoList")]
        private static extern bool SetupDiDestroyDeviceInfoList([In]IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryProperty")]
        private static extern bool SetupDiGetDeviceRegistryProperty
        (
            [In]IntPtr DeviceInfoSet,                //     A pointer to the device information set that contains the device information element that represents the device for which to retrieve a property.
            [In]ref SP_DEVINFO_DATA DeviceInfoData,  //     A pointer to an SP_DEVINFO_DATA structure that defines the device instance for which to retrieve a property. This parameter is optional and can be NULL. If this parameter is NULL, DeviceInfoSet must not be NULL; in this case, the function retrieves information about the device information set.
            [In]int Property,                        //     The property that is being retrieved. This parameter must be one of the SPDRP_ device property values .
            [In, Out]ref uint PropertyRegDataType,       //     A pointer to a variable that receives the registry data type of the property being retrieved. This parameter is optional and can be NULL.
            [Out]IntPtr PropertyBuffer,              //     A pointer to a buffer that receives the property being requested. If this parameter is NULL, this function fails, and GetLastError returns ERROR_INVALID_USER_BUFFER. Do not rely on the contents of PropertyBuffer when the function returns FALSE; the requested property might be partially copied into the buffer before the failure is detected, such as when the buffer is too small to hold the requested property.
            [In]int PropertyBufferSize,              //     The size, in bytes, of the PropertyBuffer buffer.
            [In, Out]ref uint RequiredSize               //     Optional pointer to a variable that receives the required buffer size, in bytes.
        );

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryProperty")]
        private static extern bool SetupDiGetDeviceRegistryProperty
        (
            [In]IntPtr DeviceInfoSet,                //     A pointer to the device information set that contains the device information element that represents the device for which to retrieve a property.
            [In]ref SP_DEVINFO_DATA DeviceInfoData,  //     A pointer to an SP_DEVINFO_DATA structure that defines the device instance for which to retrieve a property. This parameter is optional and can be NULL. If this parameter is NULL, DeviceInfoSet must not be NULL; in this case, the function retrieves information about the device information set.
            [In]int Property,                        //     The property that is being retrieved. This parameter must be one of the SPDRP_ device property values .
            [In, Out]ref uint PropertyRegDataType,       //     A pointer to a variable that receives the registry data type of the property being retrieved. This parameter is optional and can be NULL.
            [Out]byte[] PropertyBuffer,              //     A pointer to a buffer that receives the property being requested. If this parameter is NULL, this function fails, and GetLastError returns ERROR_INVALID_USER_BUFFER. Do not rely on the contents of PropertyBuffer when the function returns FALSE; the requested property might be partially copied into the buffer before the failure is detected, such as when the buffer is too small to hold the requested property.
            [In]int PropertyBufferSize,              //     The size, in bytes, of the PropertyBuffer buffer.
            [In, Out]ref uint RequiredSize               //     Optional pointer to a variable that receives the required buffer size, in bytes.
        );
            

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDriverInfoDetail")]
        private static extern bool SetupDiGetDriverInfoDetail([In]IntPtr DeviceInfoSet, [In]ref SP_DEVINFO_DATA DeviceInfoData, [In]ref SP_DRVINFO_DATA DriverInfoData, [In, Out]ref SP_DRVINFO_DETAIL_DATA DriverInfoDetailData, [In]Int32 DriverInfoDetailDataSize, [In, Out]ref Int32 RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDriverInfoDetail")]
        private static extern bool SetupDiGetDriverInfoDetail([In]IntPtr DeviceInfoSet, [In]ref SP_DEVINFO_DATA DeviceInfoData, [In]ref SP_DRVINFO_DATA DriverInfoData, [In, Out]ref SP_DRVINFO_DETAIL_DATA_X64 DriverInfoDetailData, [In]Int32 DriverInfoDetailDataSize, [In, Out]ref Int32 RequiredSize);



        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=4)]
        struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        };

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
        struct SP_DRVINFO_DATA
        {
            public Int32 cbSize;
            public Int32 DriverType;
            private IntPtr Reserved;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string MfgName;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProviderName;
            /// FILETIME->_FILETIME
            public System.Runtime.InteropServices.ComTypes.FILETIME DriverDate;
            /// DWORDLONG->ULONGLONG->unsigned __int64
            public Int64 DriverVersion;

        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=4)]
        struct SP_DRVINFO_DETAIL_DATA
        {
            public Int32 cbSize;
            public System.Runtime.InteropServices.ComTypes.FILETIME InfDate;
            public Int32 CompatIDsOffset;
            public Int32 CompatIDsLength;
            public IntPtr Reserved;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SectionName;
            /// TCHAR[MAX_PATH]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string InfFileName;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DrvDescription;
            /// TCHAR[256]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string HardwareID;

        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SP_DRVINFO_DETAIL_DATA_X64
        {
            public Int32 cbSize;
            public System.Runtime.InteropServices.ComTypes.FILETIME InfDate;
            public Int32 CompatIDsOffset;
            public Int32 CompatIDsLength;
            public IntPtr Reserved;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SectionName;
            /// TCHAR[MAX_PATH]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string InfFileName;
            /// TCHAR[LINE_LEN]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DrvDescription;
            /// TCHAR[256]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string HardwareID;
        }
        #endregion External code import.

        /// <summary>
        /// This method is used to check whether the processor belongs to the Atom family.
        /// </summary>
        /// <returns>True if the processor name family contains "Atom"; otherwise false.</returns>
        public static bool IsTabletProc()
        {
            string namefamily = AtomDetection.GetCpu.GetNameFamily();
            Journal.TraceInformation("IDUU-Detection: isTabletProc method at " + DateTime.Now.ToLongTimeString() + " , namefamily is: " + namefamily);
            bool result;
            // Contains is case-sensitive, so only the exact spelling "Atom" counts. A null family
            // name would throw here.
            if(namefamily.Contains(Atom))
            {
                result = true;
            }
            else
            {
                result = false;
            }
            Journal.TraceInformation("IDUU-Detection: isTabletProc method returning " + result.ToString());
            Journal.LogElement("Hardware","Tablet",result.ToString());
            return result;
        }

        /// <summary>
        /// This method is used to get current system BIOS version string.
        /// </summary>
        /// <returns>The BIOS version string -- short major V-major number of BIOS.</returns>
        public static string GetBiosVersion()
        {
            string myBiosVersion = string.Empty;
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS");
                foreach (ManagementObject managementObject in mos.Get())
                {
                    if (managementObject["BIOSVersion"] != null)
                    {
                        string[] infoArray = (string[])managementObject["BIOSVersion"];
                        // Only the second entry of the BIOSVersion array is examined; a
                        // single-entry array gives an empty string and an unknown version.
                        string biosVersionString = infoArray.Length > 1 ? infoArray[1] : string.Empty;
                        Journal.TraceInformation(string.Format("Trying to find BIOS version in the string: {0}", biosVersionString));
                        string[] biosVersionStringArray = biosVersionString.Split('.');
                        // The string needs at least four dot-separated parts, and the third is
                        // taken. For example "A.B.0042.C" gives "0042".
                        if (biosVersionStringArray.Length > 3)
                        {
                            myBiosVersion = biosVersionStringArray[2];
                            Journal.TraceInformation(string.Format("BIOS version is: {0}", myBiosVersion));
                        }
                        else
                        {
                            Journal.TraceInformation("BIOS version is: Unknown");
                        }
                        // Only the first BIOS object with a BIOSVersion is used.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Journal.TraceError(string.Format("IDUU-Detection: Exception while executing GetBiosVersion method. Exception is: {0}", ex), false);
            }

            Journal.TraceInformation(string.Format("IDUU-Detection: GetBiosVersion returning {0}", myBiosVersion));
            Journal.LogElement("Hardware/BIOS", "Version", myBiosVersion);

            return myBiosVersion;
        }

        /// <summary>
        /// This method is used to get current system motherboard model string.
        /// </summary>
        /// <returns>The motherboard model string -- identifies the motherboard for customized driver packages, if Intel; else N/A.</returns>
        public string GetMotherboardModelIfIntel()
        {
            // The match is case-sensitive and matches anywhere in the manufacturer string.
            if (!GetMotherboardManufacturer().Contains("Intel"))
            {
                return NA;
            }
            return GetMotherboardModel();
        }

        /// <summary>
        /// This method is used to detect the listed devices, get driver information from OS and log it to the appdata-iduu log file.
        /// <param name="driverList">The list of device, driver and package information data structures. Initially contains names and descriptions of devices. Should be non-empty. Will be added to method returns hardware signature, driver date and version, from OS.</param>
        /// </summary>
        public bool GetDriverData(ref List<DriverInfo> driverList)
        {
            // QuerySetupApi rewrites the signatures and driver fields in place before the package
            // values are added below.
            QuerySetupApi(ref driverList);

            if (GetMotherboardManufacturer().Contains("Intel"))
            {
                // Package date and version are read only on such boards; otherwise the entries
                // keep whatever QuerySetupApi set.
                foreach (DriverInfo driverInfo in driverList)
                {
                    // On a board whose manufacturer contains "Intel", every entry is marked found
                    // here, whether or not QuerySetupApi matched a device for it.
                    driverInfo.hardwareFound = true;
                    if (driverInfo.registrySubkey != null)
                    {
                        // The 32-bit view is tried first, then the 64-bit view on a 64-bit OS, so
                        // a key present in both views is read from the 32-bit one.
                        RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        if (key != null)
                        {
                            // OpenSubKey returns null when the subkey is missing, and that null
                            // triggers the 64-bit retry below.
                            key = key.OpenSubKey(driverInfo.registrySubkey);
                        }
                        if ((key == null) && Environment.Is64BitOperatingSystem)
                        {
                            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                            if (key != null)
                            {
                                key = key.OpenSubKey(driverInfo.registrySubkey);
                            }
                        }
                        if (key != null)
                        {
                            driverInfo.currentPackageDate = (string)key.GetValue("PackageDate");
                            driverInfo.currentPackageVersion = (string)key.GetValue("PackageVersion");
                            key.Close();
                        }
                    }
                }
            }


            LogDetectionData(driverList, "appdata-iduu.xml");

            // Always returns true; failures show up as exceptions or as unchanged entries.
            return true;
        }

        /// <summary>
        /// This method is used to detect all devices matching the given patterns as well as their driver version information from OS using SetupDi* calls.
        /// <param name="driverList">A list of device, driver and package information. Previously empty. Will be populated by method.</param>
        /// <param name="includePatterns">A list of regular expressions that filters device hardware signatures for inclusion in the results.</param>
        /// </summary>
       
        public void GetAllHardwareInfo(ref List<DriverInfo> driverList, List<string> includePatterns)
        {
            IntPtr devInfoSet = new IntPtr();
            IntPtr hardwareId = Marshal.AllocHGlobal(512);
            Byte[] buffer = new Byte[512];
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA(); //structure
            devInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            int i = 0;
            uint dwPropRegDataType = 0;
            uint dwSize = 0;
            Journal.TraceInformation("IDUU-Detection: Beginning detection at " + DateTime.Now.ToLongTimeString());
            try
            {
                
                devInfoSet = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                Journal.TraceInformation("IDUU-Detection: SetupDiGetClassDevs. devInfo:  " + devInfoSet.ToString() + ". " + DateTime.Now.ToLongTimeString());

                while (SetupDiEnumDeviceInfo(devInfoSet, i, ref devInfoData))
                {
                    Journal.TraceInformation("IDUU-Detection: SetupDiEnumDeviceInfo " + DateTime.Now.ToLongTimeString());

                    // Get Hardware Signature
                    bool success = SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfoData, SPDRP_HARDWAREID, ref dwPropRegDataType, hardwareId, 512, ref dwSize);
                    Journal.TraceInformation("IDUU-Detection: SetupDiGetDeviceRegistryProperty: success: " + success.ToString() + "at " + DateTime.Now.ToLongTimeString());

                    // Apply signature filter
                    bool filterMatch = false;
                    foreach (string pattern in includePatterns)
                    {
                        // The 512-byte buffer is reused for every device, so it is read only when
                        // the property call succeeded; a device without a hardware ID matches no
                        // pattern.
                        if (success && Regex.Match(Marshal.PtrToStringAuto(hardwareId), pattern).Success)
                        {
                            filterMatch = true;
                        }
                    }
                    // The patterns are plain regular expressions with no anchoring, so a pattern
                    // matches anywhere in the first hardware ID string.
                    if (!filterMatch)
                    {
                        i++;
                        continue;
                    }                    

                    // Found a matching device
                    DriverInfo driverInfo = new DriverInfo();
                    driverInfo.hardwareFound = true;
                    driverInfo.hwSignature = Marshal.PtrToStringAuto(hardwareId);
                    Journal.TraceInformation("IDUU-Detection: Found device " + Marshal.PtrToStringAuto(hardwareId));

                    // Check if hardware is ok and enabled
                    SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfoData, SPDRP_INSTALL_STATE, ref dwPropRegDataType, buffer, 512, ref dwSize);
                    // The install state is read as a 32-bit value from the start of the shared
                    // buffer. Zero is taken as a working install; any other value drops the device
                    // from the results.
                    int state = BitConverter.ToInt32(buffer, 0);
                    if (state == 0)
                    {
                        driverInfo.currentDriverInstalled = true;
                    }
                    else
                    {
                        // Devices with a nonzero install state are never added to driverList.
                        i++;
                        continue;
                    }


                    if (!SetupDiBuildDriverInfoList(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER))
                    {
                        // Any failure to build the compatible driver list ends detection for all
                        // remaining devices; the finally block still frees the handles and writes
                        // the log.
                        throw new Exception(Marshal.GetLastWin32Error().ToString());
                    }
                    else
                    {
                        SP_DRVINFO_DATA drvData = new SP_DRVINFO_DATA(); //structure
                        drvData.cbSize = Marshal.SizeOf(typeof(SP_DRVINFO_DATA));

                        driverInfo.DriverClassGUID = devInfoData.ClassGuid.ToString();

                        int j = 0;

                        //get all compatable driver versions
                        SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, j, ref drvData);
                        // The loop depends on the last Win32 error left by the preceding
                        // SetupDiEnumDriverInfo call, so no other call that sets the last error
                        // may run between that call and this test. If enumeration fails with any
                        // other error, the loop keeps going with the next index.
                        while (Marshal.GetLastWin32Error() != ERROR_NO_MORE_ITEMS)
                        {
                            if (!string.IsNullOrEmpty(drvData.Description))
                            {
                                //converting timestamp to fit properly in dateTime format
                                uint lowPart = (uint)drvData.DriverDate.dwLowDateTime;
                                // FILETIME arrives as two 32-bit halves; the low half is cast
                                // through uint so a value with its top bit set is not
                                // sign-extended into the high word. For example high 0x01D00000
                                // and low 0x80000000 give 0x01D0000080000000, not a value with all
                                // upper bits set.
                                ulong dd = ((ulong)(uint)drvData.DriverDate.dwHighDateTime << 32) | lowPart;

                                DateTime dt = DateTime.FromFileTimeUtc((long)dd);
                                // Entries dated before the one already kept are skipped, so the
                                // newest compatible driver that has a description wins. The
                                // comparison parses currentDriverDate back from a
                                // ToShortDateString value, so it depends on the current culture
                                // parsing its own short date format.
                                if ((driverInfo.currentDriverDate != null) && (dt < Convert.ToDateTime(driverInfo.currentDriverDate)))
                                {
                                    // The index must be advanced before continue, or the loop
                                    // would read the same entry again and never end.
                                    SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, ++j, ref drvData);
                                    continue;
                                }

                                driverInfo.infFile = GetDriverInfoDetail(devInfoSet, ref devInfoData, ref drvData);
                                // Check if Is4ID driver
                                if (driverInfo.hwSignature.StartsWith("PCI") && !string.IsNullOrWhiteSpace(driverInfo.infFile))
                                {
                                    // Only the first "PCI\" prefix matters for IsDriver4ID; the
                                    // rest of the ID, up to "&SUBSYS", becomes part of a regular
                                    // expression there.
                                    string pciDevId = driverInfo.hwSignature.Replace("PCI\\", "");

                                    // Strip subsystem ID
                                    int subsysIndex = pciDevId.IndexOf("&SUBSYS", StringComparison.OrdinalIgnoreCase);
                                    // Testing for > 0 rather than >= 0 leaves the ID unchanged
                                    // when "&SUBSYS" is absent; an ID that starts with it is also
                                    // left unchanged.
                                    if (subsysIndex > 0)
                                    {
                                        pciDevId = pciDevId.Substring(0, subsysIndex);
                                    }
                                    driverInfo.is4ID = IsDriver4ID(pciDevId, driverInfo.infFile);
                                }
                                else
                                {
                                    driverInfo.is4ID = false;
                                }

                                //check driver version number and date 
                                driverInfo.currentDriverDate = dt.ToShortDateString();
                                int l = (int)(drvData.DriverVersion & 0xFFFF);
                                int lw = (int)((drvData.DriverVersion >> 16) & 0xFFFF);
                                int mw = (int)((drvData.DriverVersion >> 32) & 0xFFFF);
                                // No mask is needed on the top field because the shift by 48
                                // leaves only the upper 16 bits; a version whose top bit is set
                                // would come out negative, since DriverVersion is signed.
                                int mh = (int)(drvData.DriverVersion >> 48);
                                string longVer = mh + "." + mw + "." + lw + "." + l;
                                driverInfo.currentDriverManufacturer = drvData.ProviderName;
                                driverInfo.currentDriverDescription = drvData.Description;
                                driverInfo.currentDriverVersion = longVer;
                            }
                            SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, ++j, ref drvData);
                        }
                        // The per-device driver list is destroyed before the same SP_DEVINFO_DATA
                        // is reused for the next device index.
                        SetupDiDestroyDriverInfoList(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER);
                        driverList.Add(driverInfo);
                    }
                    i++;

                }
            }
            finally
            {
                // The finally block always releases the device set and the unmanaged buffer and
                // writes appdata-dca.xml, even after an exception, so the file can hold a partial
                // list.
                SetupDiDestroyDeviceInfoList(devInfoSet);
                Marshal.FreeHGlobal(hardwareId);
                Journal.TraceInformation("IDUU-Detection: Finished detection at " + DateTime.Now.ToLongTimeString());

                //Logging that data into file "appdata-dca.xml".
                LogDetectionData(driverList, "appdata-dca.xml");
            }
        }

        /// <summary>
        /// Returns the INF path for the given driver entry, or null when the detail call fails; the
        /// failure is only logged.
        /// </summary>
        private string GetDriverInfoDetail(IntPtr devInfoSet, ref SP_DEVINFO_DATA devInfoData, ref SP_DRVINFO_DATA drvData)
        {
            // The same variable is passed as both the buffer size and the required size, so a
            // failed call can overwrite the size with the value the API reports.
            int size = 1024 * 2;
            string filePath;
            // Pointer size selects the layout that matches the running process, which is what
            // SetupAPI checks cbSize against.
            if (IntPtr.Size == 8)  // 64-bit check on pointer size is recommended, should not rely on Is64BitOperatingSystem environment variable or 32-bit Wow64
            {
                SP_DRVINFO_DETAIL_DATA_X64 drvDetailData64 = new SP_DRVINFO_DETAIL_DATA_X64();
                // cbSize must match the native structure size for this process's bitness, or the
                // call is rejected. A different value here makes every lookup fail.
                drvDetailData64.cbSize = 1584;  // cbSize of SP_DRVINFO_DETAIL_DATA should be 1584 on 64-bit OS.
                if (!SetupDiGetDriverInfoDetail(devInfoSet, ref devInfoData, ref drvData, ref drvDetailData64, size, ref size))
                {
                    int errorcode = Marshal.GetLastWin32Error();
                    Journal.TraceError("Error getting detail data: " + errorcode, false);
                }
                // If the call fails, InfFileName keeps its default null, and the callers then skip
                // the 4ID check.
                filePath = drvDetailData64.InfFileName;
            }
            else
            {
                SP_DRVINFO_DETAIL_DATA drvDetailData = new SP_DRVINFO_DETAIL_DATA();
                // On 32-bit builds the native structure size is 1570. Pack=4 on the managed struct
                // keeps its layout in line with that.
                drvDetailData.cbSize = 1570;  // cbSize of SP_DRVINFO_DETAIL_DATA should be 1570 on 32-bit OS.
                if (!SetupDiGetDriverInfoDetail(devInfoSet, ref devInfoData, ref drvData, ref drvDetailData, size, ref size))
                {
                    int errorcode = Marshal.GetLastWin32Error();
                    Journal.TraceError("Error getting detail data: " + errorcode, false);
                }
                filePath = drvDetailData.InfFileName;
            }
            return filePath;
        }

        /// <summary>
        /// Builds the whole document in memory first, so the file on disk is only created once
        /// writing is done. The file is replaced on each run, and every device shares one UTC
        /// round-trip timestamp.
        /// </summary>
        private void LogDetectionData(List<DriverInfo> driverList, string logFileName)
        {
            StringBuilder sb = new StringBuilder();

            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "\t";
            xws.NewLineOnAttributes = true;
            using (XmlWriter xw = XmlWriter.Create(sb, xws))
            {
                xw.WriteStartDocument();
                xw.WriteStartElement("Devices");

                string timestamp = DateTime.UtcNow.ToString("o");

                foreach (DriverInfo driverInfo in driverList)
                {

                    xw.WriteStartElement("Device");

                    // WriteElementString with a null value writes an empty element, so unset
                    // fields still appear.
                    xw.WriteElementString("DriverClassGUID", driverInfo.DriverClassGUID);
                    xw.WriteElementString("HardwareSignature", driverInfo.hwSignature);
                    xw.WriteElementString("CurrentDriverDate", driverInfo.currentDriverDate);
                    xw.WriteElementString("CurrentDriverDescription", driverInfo.currentDriverDescription);
                    xw.WriteElementString("CurrentDriverManufacturer", driverInfo.currentDriverManufacturer);
                    xw.WriteElementString("CurrentDriverVersion", driverInfo.currentDriverVersion);
                    xw.WriteElementString("AvailablePackageVersion", driverInfo.availablePackageVersion);
                    xw.WriteElementString("AvailablePackageDate", driverInfo.availablePackageDate);
                    xw.WriteElementString("AvailablePackageName", driverInfo.availablePackageName);
                    xw.WriteElementString("InfFilePath", driverInfo.infFile);
                    xw.WriteElementString("Is4ID", driverInfo.is4ID.ToString());
                    xw.WriteElementString("Timestamp", timestamp);

                    xw.WriteEndElement(); //end tag for one device

                }
                xw.WriteEndElement();
                xw.WriteEndDocument();
            }

            // Logging the appdata-iduu.xml and appdata-dca.xml files in the common application data directory
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + SURIDUUAppDataFolder);
            using (FileStream fs = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + SURIDUUAppDataFolder + logFileName, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs, Encoding.Unicode)) // the text declares encoding="utf-16"
                {
                    sw.Write(sb);
                }
            }
        }

        private string GetMotherboardManufacturer()
        {
            string motherboardManufacturer = NA;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_BaseBoard"))
            using (ManagementObjectCollection baseBoards = searcher.Get())
            {
                foreach (ManagementObject managementObject in baseBoards)
                {
                    // With several baseboard objects, the last one wins. With none, the result stays
                    // "N/A", which the Intel checks treat as not Intel.
                    motherboardManufacturer = managementObject["Manufacturer"] != null ? managementObject["Manufacturer"].ToString() : NA;
                }
            }
            return motherboardManufacturer;
        }

        private string GetMotherboardModel()
        {
            string motherboardModel = NA;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_BaseBoard"))
            using (ManagementObjectCollection baseBoards = searcher.Get())
            {
                foreach (ManagementObject managementObject in baseBoards)
                {
                    motherboardModel = managementObject["Product"] != null ? managementObject["Product"].ToString() : NA;
                }
            }
            // The comparison ignores case and surrounding spaces before the model name is remapped
            // to a board name.
            if (motherboardModel.Trim().ToLower() == "Cherry Trail CR".ToLower())
            {
                Trace.TraceInformation("In GetMotherboardModel() remapped 'Cherry Trail CR' to 'STK1A32SC'");
                motherboardModel = "STK1A32SC";
            }
            return motherboardModel;
        }

        private void QuerySetupApi(ref List<DriverInfo> driverList)
        {
            IntPtr devInfoSet = new IntPtr();
            Byte[] buffer = new Byte[512];
            IntPtr hardwareId = Marshal.AllocHGlobal(512);
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA(); //structure
            devInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            int i = 0;
            uint dwPropRegDataType = 0;
            uint dwSize = 0;

            Journal.TraceInformation("IDUU-Detection: HW signature count = " + driverList.Count);
            foreach (DriverInfo driverInfo in driverList)
            {
                Journal.TraceInformation("IDUU-Detection: Signature - " + driverInfo.hwSignature);
            }


            Journal.TraceInformation("IDUU-Detection: Beginning detection at " + DateTime.Now.ToLongTimeString());
            try
            {

                // Only devices that are present now are listed, from all setup classes.
                devInfoSet = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);

                while (SetupDiEnumDeviceInfo(devInfoSet, i, ref devInfoData))
                {
                    bool success = SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfoData, SPDRP_HARDWAREID, ref dwPropRegDataType, hardwareId, 512, ref dwSize);

                    // A failed property call leaves the previous device's text in the buffer, so
                    // the device gets an empty ID, which matches none of the forms below.
                    var currentHwID = success ? Marshal.PtrToStringAuto(hardwareId) : string.Empty;
                    // PtrToStringAuto yields null only for a null pointer, so this check seldom
                    // fires.
                    if (currentHwID == null)
                    {
                        i++;
                        Journal.TraceError("Failed to marshall currentHwID", false);
                        continue;
                    }
                    // The character classes are not limited to hexadecimal, and matching stops at
                    // the first '&' or other symbol. For example
                    // "PCI\VEN_8086&DEV_1234&SUBSYS_..." gives "VEN_8086&DEV_1234".
                    var ven_dev = Regex.Match(currentHwID, @"VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+");
                    var vid_pid = Regex.Match(currentHwID, @"VID_[0-9a-zA-Z]+&PID_[0-9a-zA-Z]+");
                    var ntn = Regex.Match(currentHwID, @"NTN[0-9a-zA-Z]+");
                    // Devices whose first hardware ID carries none of the three forms are never
                    // compared with the list.
                    if(!ven_dev.Success && !vid_pid.Success && !ntn.Success){
                        i++;
			continue;
                    }

                    // A listed signature is kept only if it contains the pattern that actually
                    // matched. The Success test is needed because a failed Match has an empty
                    // Value, and every string contains the empty string.
                    List<DriverInfo> moreSpecificDriverList = driverList.FindAll(x => (x.hwSignature.Contains(ven_dev.Value) && ven_dev.Success) || (x.hwSignature.Contains(vid_pid.Value) && vid_pid.Success) || (x.hwSignature.Contains(ntn.Value) && ntn.Success));
                    if (moreSpecificDriverList.Count == 0)
                    {
                        i++;
                        continue;
                    }
                    foreach (var driverInfo in moreSpecificDriverList)
                    {
                        if (ven_dev.Success)
                        {
                            // The stored signature is overwritten with the shorter matched
                            // pattern, so a second device matching the same pattern finds this
                            // entry again and overwrites its driver fields. The order VEN/DEV,
                            // then VID/PID, then NTN sets which pattern wins when several match.
                            driverInfo.hwSignature = ven_dev.Value;
                        }
                        else if (vid_pid.Success)
                        {
                            driverInfo.hwSignature = vid_pid.Value;
                        }
                        else if (ntn.Success){
                            driverInfo.hwSignature = ntn.Value;
                        }

                        driverInfo.hardwareFound = true;
                        Journal.TraceInformation("IDUU-Detection: Found device " + driverInfo.hwSignature);

                        if (!string.IsNullOrEmpty(driverInfo.hwDescription))
                        {
                            Journal.TraceInformation("IDUU-Detection: Hardware Description: " + driverInfo.hwDescription);
                        }

                        //Adding Device Entry
                        Dictionary<string, object> DeviceDetails = new Dictionary<string, object>();
                        // The "HwDescription" key holds the signature, not hwDescription.
                        DeviceDetails.Add("HwDescription", driverInfo.hwSignature);

                        SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfoData, SPDRP_INSTALL_STATE, ref dwPropRegDataType, buffer, 512, ref dwSize);
                        int state = BitConverter.ToInt32(buffer, 0);
                        if (state == 0)
                        {
                            driverInfo.currentDriverInstalled = true;
                        }
                        else
                        {
                            // Log the Device Entry to XML File
                            Journal.LogElement("Hardware/Devices", "Device", DeviceDetails);
                            // This continue skips the rest of this driverInfo only; the device
                            // loop still reaches SetupDiDestroyDriverInfoList and i++ after the
                            // foreach.
                            continue;
                        }

                        driverInfo.DriverClassGUID = devInfoData.ClassGuid.ToString();

                        // A failure to build the list throws out of the whole detection; only the
                        // finally block runs, so later devices are not examined.
                        if (!SetupDiBuildDriverInfoList(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER))
                        {
                            // The exception message is only the numeric Win32 error code.
                            throw new Exception(Marshal.GetLastWin32Error().ToString());
                        }

                        SP_DRVINFO_DATA drvData = new SP_DRVINFO_DATA(); //structure
                        drvData.cbSize = Marshal.SizeOf(typeof(SP_DRVINFO_DATA));

                        int j = 0;

                        //get all compatable driver versions
                        SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, j, ref drvData);
                        // The loop test reads the last Win32 error left by SetupDiEnumDriverInfo,
                        // so every path through the body must end with the next enumeration call.
                        // The continue inside the older-date branch calls it first for that
                        // reason; otherwise the same index would repeat forever.
                        while (Marshal.GetLastWin32Error() != ERROR_NO_MORE_ITEMS)
                        {

                            if (!string.IsNullOrEmpty(drvData.Description))
                            {
                                if (!DeviceDetails.ContainsKey("Drivers"))
                                {
                                    DeviceDetails.Add("Drivers", new List<Dictionary<string, object>>());
                                }
                                Journal.TraceInformation("IDUU-Detection: " + drvData.Description);
                                //converting timestamp to fit properly in dateTime format
                                uint lowPart = (uint)drvData.DriverDate.dwLowDateTime;
                                ulong dd = ((ulong)(uint)drvData.DriverDate.dwHighDateTime << 32) | lowPart;

                                DateTime dt = DateTime.FromFileTimeUtc((long)dd);


                                Dictionary<string, object> Entry = new Dictionary<string, object>();
                                Dictionary<string, object> Driver = new Dictionary<string, object>();



                                // Older entries are still recorded in the device log with both
                                // dates, but they do not replace the stored driver fields.
                                if ((driverInfo.currentDriverDate != null) && (dt < Convert.ToDateTime(driverInfo.currentDriverDate)))
                                {
                                    Driver.Add("Description", drvData.Description);
                                    Driver.Add("CurrentDriverDate", driverInfo.currentDriverDate);
                                    Driver.Add("DetectedDriverDate", dt.ToString(CultureInfo.InvariantCulture));

                                    Entry.Add("Driver", Driver);

                                    ((List<Dictionary<string, object>>)DeviceDetails["Drivers"]).Add(Entry);
                                    // The index must be advanced before continue, or the same
                                    // entry would be read again without end.
                                    SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, ++j, ref drvData);
                                    continue;
                                }

                                driverInfo.infFile = GetDriverInfoDetail(devInfoSet, ref devInfoData, ref drvData);
                                // Check if Is4ID driver
                                if (!string.IsNullOrWhiteSpace(driverInfo.infFile))
                                {
                                    // Here the signature has already been cut to the VEN/DEV,
                                    // VID/PID or NTN pattern, so no PCI prefix or subsystem part
                                    // needs stripping.
                                    driverInfo.is4ID = IsDriver4ID(driverInfo.hwSignature, driverInfo.infFile);
                                }
                                //check driver version number and date            
                                driverInfo.currentDriverDate = dt.ToShortDateString();
                                int l = (int)(drvData.DriverVersion & 0xFFFF);
                                int lw = (int)((drvData.DriverVersion >> 16) & 0xFFFF);
                                int mw = (int)((drvData.DriverVersion >> 32) & 0xFFFF);
                                int mh = (int)(drvData.DriverVersion >> 48);
                                string longVer = mh + "." + mw + "." + lw + "." + l;
                                driverInfo.currentDriverManufacturer = drvData.ProviderName;
                                driverInfo.currentDriverDescription = drvData.Description;
                                driverInfo.currentDriverVersion = longVer;

                                if (driverInfo.registrySubkey != null)
                                {
                                    RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                                    if ((key == null) && Environment.Is64BitOperatingSystem)
                                    {
                                        key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                                    }

                                    // If neither base key could be opened, key is null here and
                                    // OpenSubKey throws.
                                    key = key.OpenSubKey(driverInfo.registrySubkey);
                                    // A subkey missing from the 32-bit view is looked for again in
                                    // the 64-bit view on a 64-bit OS.
                                    if ((key == null) && Environment.Is64BitOperatingSystem)
                                    {
                                        key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                                        key = key.OpenSubKey(driverInfo.registrySubkey);
                                    }
                                    if(key != null){
                                        driverInfo.currentPackageDate = (string) key.GetValue("PackageDate");
                                        driverInfo.currentPackageVersion = (string) key.GetValue("PackageVersion");
                                        key.Close();
                                    } else {
                                        Journal.TraceInformation("IDUU-Detection: Subkey is null.");
                                    }
                                }
                                Journal.TraceInformation(string.Format("IDUU-Detection: MemIndex={0}, Driver Version={1}, Driver Date={2}", j, driverInfo.currentDriverVersion, driverInfo.currentDriverDate));

                                Driver.Add("Description", drvData.Description);
                                Driver.Add("CurrentDriverDate", driverInfo.currentDriverDate);
                                Driver.Add("DetectedDriverDate", dt.ToString(CultureInfo.InvariantCulture));
                                Driver.Add("DetectedDriverVersion", longVer);
                                Driver.Add("Is4ID", driverInfo.is4ID.ToString());

                                Entry.Add("Driver", Driver);

                                ((List<Dictionary<string, object>>)DeviceDetails["Drivers"]).Add(Entry);
                            }
                            SetupDiEnumDriverInfo(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER, ++j, ref drvData);
                        }
                        // Log DevicEntry to XML File
                        Journal.LogElement("Hardware/Devices", "Device", DeviceDetails);
                    }
                    // This runs for every device that reaches this point, even when no driver list
                    // was built for it in this pass.
                    SetupDiDestroyDriverInfoList(devInfoSet, ref devInfoData, SPDIT_COMPATDRIVER);
                    i++;
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(devInfoSet);
                Marshal.FreeHGlobal(hardwareId);
                Journal.TraceInformation("IDUU-Detection: Finished detection at " + DateTime.Now.ToLongTimeString());
            }

        }

        
        /// <summary>
        /// Reports true when any line of the INF that contains the ID also has "&amp;SUBSYS"
        /// somewhere after its first character.
        /// </summary>
        private bool IsDriver4ID(string hwSignature, string infFile)
        {
            bool result = false;

            // A missing or unreadable INF throws out of the caller's detection loop.
            using (StreamReader sr = new StreamReader(infFile))
            {
                var contents = sr.ReadToEnd();
                // The ID is put into the pattern unescaped, so characters such as '\' or '.' act
                // as regex syntax. Multiline lets ^ and $ match at each line of the INF.
                var regex = new Regex(@"^.*" + hwSignature + @".*$", RegexOptions.Multiline);
                MatchCollection mc = regex.Matches(contents);

                int matchCount = mc.Count;
                Journal.TraceInformation("Found " + matchCount + " iterations of " + hwSignature + " in " + infFile);

                if (matchCount > 0)
                {
                    for (int i = 0; i < matchCount; i++)
                    {
                        Journal.TraceInformation("Device ID match: " + mc[i].Value);
                        if (mc[i].Value.IndexOf("&SUBSYS", StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            result = true;
                            Journal.TraceInformation("Driver is 4ID");
                        }
                    }
                }
            }
            return result;
        }
    }
}
