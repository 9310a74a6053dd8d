/*
 * Gives each test run a private machine state under one GUID-named temp folder. The registry path
 * variable is set in the static constructor, and data files get GUID prefixes and are named
 * through environment variables. Each journal gets a fresh folder. Environment variables, the
 * registry and the static Journal are shared by the whole process, so the assembly attribute turns
 * off parallel tests, which keeps one test's settings from reaching another running at the same
 * time.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IDUUDetection.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// The test run's own machine in a temporary folder: Mono's registry (set before the first
    /// registry access, which Mono caches), the data files of the WMI and SetupAPI stand-ins, and a
    /// fresh journal folder for each test.
    /// </summary>
    internal static class TestMachine
    {
        internal const string CpuKey = "HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0";
        /// <summary>
        /// Fixed once per run; every path below sits under it, so separate runs never share files.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "iduu-tests-" + Guid.NewGuid().ToString("N"));

        static TestMachine()
        {
            // The static constructor runs before any member of this class is used, so the variable
            // is set before the first SetRegistryValue.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        internal static void SetRegistryValue(string key, string name, string value)
        {
            Registry.SetValue(key, name, value);
        }

        internal static string WriteFile(string name, string content)
        {
            // The GUID prefix keeps repeated calls with the same name, such as wmi.xml in each
            // test, from overwriting each other's files.
            string file = Path.Combine(Root, Guid.NewGuid().ToString("N") + "-" + name);
            Directory.CreateDirectory(Root);
            File.WriteAllText(file, content);
            return file;
        }

        internal static void SetWmiInstances(string instancesXml)
        {
            // Wraps the instances in a Wmi root; ManagementObjectSearcher.Get reads the elements
            // under that root that are named after the queried class.
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", WriteFile("wmi.xml", "<Wmi>" + instancesXml + "</Wmi>"));
        }

        internal static void SetDevices(params string[] lines)
        {
            Environment.SetEnvironmentVariable("SETUPAPI_STANDIN_DEVICES", WriteFile("devices.txt", string.Join("\n", lines)));
        }

        internal static string StartJournal()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Journal.Initialize(folder, "test", "trace.log");
            return folder;
        }

        internal static XElement Session(string folder)
        {
            // Single throws unless the folder holds exactly one test-*.xml session file.
            return XDocument.Load(Directory.GetFiles(folder, "test-*.xml").Single()).Root;
        }

        internal static XElement AppData(string fileName)
        {
            // The folder and SURIDUUAppDataFolder are joined by plain concatenation, not
            // Path.Combine.
            return XDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + IduuDetection.SURIDUUAppDataFolder + fileName).Root;
        }
    }
}
