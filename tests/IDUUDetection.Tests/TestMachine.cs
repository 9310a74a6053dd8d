[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IDUUDetection.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// The test run's own machine: Mono's registry in a temporary folder (set before the first
    /// registry access, which Mono caches), and a fresh journal folder for each test.
    /// </summary>
    internal static class TestMachine
    {
        internal const string CpuKey = "HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0";
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "iduu-tests-" + Guid.NewGuid().ToString("N"));

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        internal static void SetRegistryValue(string key, string name, string value)
        {
            Registry.SetValue(key, name, value);
        }

        internal static void SetWmiInstances(string instancesXml)
        {
            string dataFile = Path.Combine(Root, Guid.NewGuid().ToString("N") + "-wmi.xml");
            Directory.CreateDirectory(Root);
            File.WriteAllText(dataFile, "<Wmi>" + instancesXml + "</Wmi>");
            Environment.SetEnvironmentVariable("WMI_STANDIN_DATA", dataFile);
        }

        internal static string StartJournal()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Journal.Initialize(folder, "test", "trace.log");
            return folder;
        }

        internal static XElement Session(string folder)
        {
            return XDocument.Load(Directory.GetFiles(folder, "test-*.xml").Single()).Root;
        }
    }
}
