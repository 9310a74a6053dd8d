/*
 * Reads the first processor's name string and identifier from the local machine registry as text,
 * returning a fixed fallback string when the named value is absent.
 */
using Microsoft.Win32;

namespace AtomDetection
{
    public static class GetCpu
    {
        public static string GetNameFamily()
        {
            // Only processor 0 is read, so on multi-processor systems this reports the first entry
            // alone.
            return Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0",
                "ProcessorNameString", "SUBKEY NOT AVAILABLE").ToString();
        }

        public static string GetIdentifier()
        {
            return Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0",
                "Identifier", "SUBKEY NOT AVAILABLE").ToString();
        }
    }
}
