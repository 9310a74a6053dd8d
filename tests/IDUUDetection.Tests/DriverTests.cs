/*
 * Runs GetDriverData and GetAllHardwareInfo against a test machine. That machine consists of a
 * device list file set through TestMachine.SetDevices, INF files in the temp folder, registry
 * package values and a base-board WMI instance. Each test opens a journal, runs detection and
 * closes the journal. It then checks the DriverInfo lists, the session's Hardware/Devices entries
 * and the XML files under the common application data folder. Machine takes the graphics device's
 * state as a parameter, so one device list serves both the installed and the not-installed case.
 */
namespace IDUUDetection.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;
    using DriverInfoNamespace;
    using Xunit;

    public class DriverTests
    {
        private const string PackageKey = "SOFTWARE\\Intel\\IDUU\\Graphics";
        private const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";
        private const string BluetoothClass = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test writes its own
        /// GUID-prefixed INF files. The graphics INF lists the device ID both without and with its
        /// SUBSYS part.
        /// </summary>
        private readonly string _graphicsInf = TestMachine.WriteFile("graphics.inf",
            "[Intel.NTamd64]\n%iBXTGT2% = iBXTGT2_w10, PCI\\VEN_8086&DEV_5A84\n%iBXTGT2% = iBXTGT2_w10, PCI\\VEN_8086&DEV_5A84&SUBSYS_20688086\n");
        private readonly string _bluetoothInf = TestMachine.WriteFile("bluetooth.inf",
            "[Intel.NTamd64]\n%BT% = BT_Install, USB\\VID_8087&PID_0A2B\n");

        /// <summary>
        /// The assertions read each '|'-separated 'device' line as signature, state number and
        /// class GUID. The 'driver' lines that follow a device belong to it and give description,
        /// manufacturer, date, version and INF path. The 5AE8 device has no driver lines and
        /// matches no wanted signature.
        /// </summary>
        private string[] Machine(int graphicsInstallState)
        {
            return new[]
            {
                "# the test machine's present devices",
                "device | ACPI\\INT33A1 | 0 | {5099c5fa-c0a1-4d5c-a23f-0e2ec0c5f3e7}",
                "device | PCI\\VEN_8086&DEV_5A84&SUBSYS_20688086&REV_0B | " + graphicsInstallState + " | " + DisplayClass,
                "driver | Intel(R) HD Graphics 505 | Intel Corporation | 2018-01-10 | 23.20.16.4973 | " + _graphicsInf,
                "driver | Intel(R) HD Graphics 500 | Intel Corporation | 2019-03-15 | 26.20.100.6709 | " + _graphicsInf,
                "driver | Microsoft Basic Display Adapter | Microsoft | 2006-06-21 | 10.0.17134.1 | " + _graphicsInf,
                "device | PCI\\VEN_8086&DEV_5AE8&SUBSYS_72708086 | 28 | {4d36e97d-e325-11ce-bfc1-08002be10318}",
                "device | USB\\VID_8087&PID_0A2B&REV_0001 | 0 | " + BluetoothClass,
                "driver | Intel(R) Wireless Bluetooth(R) | Intel Corporation | 2019-01-08 | 20.100.5.1 | " + _bluetoothInf,
            };
        }

        /// <summary>
        /// Three wanted entries: a graphics signature with SUBSYS and a package subkey, a USB
        /// signature without a subkey, and a PCI signature that appears on no device line.
        /// </summary>
        private static List<DriverInfo> Wanted()
        {
            return new List<DriverInfo>
            {
                new DriverInfo { hwSignature = "PCI\\VEN_8086&DEV_5A84&SUBSYS_20688086", registrySubkey = PackageKey },
                new DriverInfo { hwSignature = "USB\\VID_8087&PID_0A2B" },
                new DriverInfo { hwSignature = "PCI\\VEN_8086&DEV_9D3A" },
            };
        }

        [Fact]
        public void WantedDevicesGetTheirNewestDriverAndPackage()
        {
            TestMachine.SetRegistryValue("HKEY_LOCAL_MACHINE\\" + PackageKey, "PackageDate", "2019-04-01");
            TestMachine.SetRegistryValue("HKEY_LOCAL_MACHINE\\" + PackageKey, "PackageVersion", "26.20.100.6709");
            TestMachine.SetWmiInstances("<Win32_BaseBoard><Manufacturer>Intel Corporation</Manufacturer></Win32_BaseBoard>");
            TestMachine.SetDevices(Machine(0));
            string folder = TestMachine.StartJournal();
            var drivers = Wanted();

            Assert.True(new IduuDetection().GetDriverData(ref drivers));
            Journal.Close();

            DriverInfo graphics = drivers[0], bluetooth = drivers[1];
            // The matched signature comes back shortened: 'PCI\VEN_8086&DEV_5A84&SUBSYS_20688086'
            // loses both its bus prefix and its SUBSYS part.
            Assert.Equal("VEN_8086&DEV_5A84", graphics.hwSignature);
            Assert.True(graphics.hardwareFound && graphics.currentDriverInstalled && graphics.is4ID);
            Assert.Equal(DisplayClass.Trim('{', '}'), graphics.DriverClassGUID);
            // Of the three graphics drivers, the 2019-03-15 one has the newest date and version
            // and is the one chosen. The date is returned in the current culture's short form, so
            // the expected value is built with ToShortDateString.
            Assert.Equal(new DateTime(2019, 3, 15).ToShortDateString(), graphics.currentDriverDate);
            Assert.Equal("26.20.100.6709", graphics.currentDriverVersion);
            Assert.Equal("Intel Corporation", graphics.currentDriverManufacturer);
            Assert.Equal("Intel(R) HD Graphics 500", graphics.currentDriverDescription);
            Assert.Equal(_graphicsInf, graphics.infFile);
            // Package date and version are the raw strings stored under HKEY_LOCAL_MACHINE at the
            // wanted entry's registrySubkey.
            Assert.Equal("2019-04-01", graphics.currentPackageDate);
            Assert.Equal("26.20.100.6709", graphics.currentPackageVersion);
            Assert.Equal("VID_8087&PID_0A2B", bluetooth.hwSignature);
            Assert.Equal("20.100.5.1", bluetooth.currentDriverVersion);
            Assert.False(bluetooth.is4ID);
            // With this base-board manufacturer, even the signature found on no device line gets
            // hardwareFound true, though it gets no driver version. The next test uses another
            // manufacturer and expects false for it.
            Assert.True(drivers[2].hardwareFound);
            Assert.Null(drivers[2].currentDriverVersion);

            // Only the two matched devices reach Hardware/Devices, each under its shortened
            // signature. The graphics device lists all three of its drivers there, not only the
            // chosen one.
            var devices = TestMachine.Session(folder).XPathSelectElements("Hardware/Devices/Device").ToList();
            Assert.Equal(new[] { "VEN_8086&DEV_5A84", "VID_8087&PID_0A2B" }, devices.Select(d => d.Element("HwDescription").Value));
            Assert.Equal(3, devices[0].XPathSelectElements("Drivers/Driver").Count());
            // appdata-iduu.xml keeps all three wanted entries in their order, with the unmatched
            // one under its unchanged signature and with values written as text.
            var appData = TestMachine.AppData("appdata-iduu.xml").Elements("Device").ToList();
            Assert.Equal(new[] { "VEN_8086&DEV_5A84", "VID_8087&PID_0A2B", "PCI\\VEN_8086&DEV_9D3A" }, appData.Select(d => d.Element("HardwareSignature").Value));
            Assert.Equal("26.20.100.6709", appData[0].Element("CurrentDriverVersion").Value);
            Assert.Equal("True", appData[0].Element("Is4ID").Value);
        }

        [Fact]
        public void OnOtherBoardsOnlyMatchedDevicesAreFoundAndUninstalledOnesGetNoDriver()
        {
            TestMachine.SetWmiInstances("<Win32_BaseBoard><Manufacturer>ASUSTeK</Manufacturer></Win32_BaseBoard>");
            // With state 28, the graphics device is expected to be found but not installed, to
            // have no driver version, and to have no Drivers element in its session entry.
            TestMachine.SetDevices(Machine(28));
            string folder = TestMachine.StartJournal();
            var drivers = Wanted();

            new IduuDetection().GetDriverData(ref drivers);
            Journal.Close();

            Assert.True(drivers[0].hardwareFound);
            Assert.False(drivers[0].currentDriverInstalled);
            Assert.Null(drivers[0].currentDriverVersion);
            Assert.Equal("20.100.5.1", drivers[1].currentDriverVersion);
            // Under this manufacturer, the signature found on no device line is not found.
            Assert.False(drivers[2].hardwareFound);
            var graphics = TestMachine.Session(folder).XPathSelectElement("Hardware/Devices/Device");
            Assert.Equal("VEN_8086&DEV_5A84", graphics.Element("HwDescription").Value);
            Assert.Null(graphics.Element("Drivers"));
        }

        [Fact]
        public void HardwareInventoryListsMatchingInstalledDevices()
        {
            TestMachine.SetDevices(Machine(0));
            TestMachine.StartJournal();
            var drivers = new List<DriverInfo>();

            // In C# source, '^PCI\\\\VEN_8086' is the regex ^PCI\\VEN_8086, which matches a
            // literal backslash at the start. The 5AE8 device matches it but is left out, since
            // only the graphics PCI device has state 0 here. The ACPI device matches neither
            // pattern.
            new IduuDetection().GetAllHardwareInfo(ref drivers, new List<string> { "^PCI\\\\VEN_8086", "VID_8087" });
            Journal.Close();

            // Unlike GetDriverData, the inventory keeps full signatures, including the SUBSYS and
            // REV parts.
            Assert.Equal(new[] { "PCI\\VEN_8086&DEV_5A84&SUBSYS_20688086&REV_0B", "USB\\VID_8087&PID_0A2B&REV_0001" }, drivers.Select(d => d.hwSignature));
            Assert.Equal("26.20.100.6709", drivers[0].currentDriverVersion);
            Assert.Equal("Intel(R) HD Graphics 500", drivers[0].currentDriverDescription);
            Assert.True(drivers[0].is4ID);
            Assert.Equal(BluetoothClass.Trim('{', '}'), drivers[1].DriverClassGUID);
            Assert.False(drivers[1].is4ID);
            // appdata-dca.xml lists the same devices in the same order as the returned list.
            var appData = TestMachine.AppData("appdata-dca.xml").Elements("Device").ToList();
            Assert.Equal(drivers.Select(d => d.hwSignature), appData.Select(d => d.Element("HardwareSignature").Value));
            Assert.Equal(new[] { "26.20.100.6709", "20.100.5.1" }, appData.Select(d => d.Element("CurrentDriverVersion").Value));
        }
    }
}
