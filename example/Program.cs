/*
 * Parses the command line into wanted devices, then prints the CPU, BIOS and board facts, fills in
 * driver data for the wanted devices and lists every installed device that matches the include
 * pattern. Journal.Initialize comes before any detection call and Journal.Close after the last
 * one, because the tests show the detection calls writing into the open journal session.
 */
namespace IDUUDetection.Example
{
    using System;
    using System.Collections.Generic;
    using AtomDetection;
    using DriverInfoNamespace;

    /// <summary>
    /// Does the caller's part: starts the journal, runs each detection job, prints what it gives and
    /// closes the journal.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: Example.exe <journal folder, \"\" for the default> <include pattern> <hardware signature>[=<registry subkey>]...";

        public static int Main(string[] args)
        {
            // Needs a journal folder, an include pattern and at least one signature. Exit code 2
            // marks a usage error and 0 a completed run.
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            List<DriverInfo> wanted = new List<DriverInfo>();
            for (int i = 2; i < args.Length; i++)
            {
                // A limit of 2 splits only at the first '=', so 'A=B=C' gives signature 'A' and
                // subkey 'B=C'. With no '=', registrySubkey stays null. An empty signature, or an
                // empty subkey after '=', is rejected.
                string[] parts = args[i].Split(new[] { '=' }, 2);
                if (parts[0] == "" || (parts.Length == 2 && parts[1] == ""))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                wanted.Add(new DriverInfo { hwSignature = parts[0], registrySubkey = parts.Length == 2 ? parts[1] : null });
            }

            // The first argument is passed on unchanged, even when empty; the usage text calls an
            // empty value the default folder.
            Journal.Initialize(args[0], "session", "trace.log");
            IduuDetection detection = new IduuDetection();
            Console.WriteLine("Tablet CPU: " + IduuDetection.IsTabletProc());
            Console.WriteLine("CPU identifier: " + GetCpu.GetIdentifier());
            Console.WriteLine("BIOS version: " + IduuDetection.GetBiosVersion());
            Console.WriteLine("Board model: " + detection.GetMotherboardModelIfIntel());

            // The entries of wanted are filled in place and the boolean result is ignored. Per the
            // driver tests, hwSignature can come back in a shortened form.
            detection.GetDriverData(ref wanted);
            Console.WriteLine("Wanted devices:");
            wanted.ForEach(Print);

            List<DriverInfo> inventory = new List<DriverInfo>();
            // Only args[1] becomes an include pattern. The driver tests use these patterns as
            // regular expressions over device signatures.
            detection.GetAllHardwareInfo(ref inventory, new List<string> { args[1] });
            Console.WriteLine("Hardware inventory:");
            inventory.ForEach(Print);
            Journal.Close();
            return 0;
        }

        private static void Print(DriverInfo driver)
        {
            Console.WriteLine(
                "  {0}: found {1}, driver {2} {3} by {4}, 4ID {5}, package {6} {7}",
                driver.hwSignature,
                driver.hardwareFound,
                driver.currentDriverDate,
                driver.currentDriverVersion,
                driver.currentDriverManufacturer,
                driver.is4ID,
                driver.currentPackageDate,
                driver.currentPackageVersion);
        }
    }
}
