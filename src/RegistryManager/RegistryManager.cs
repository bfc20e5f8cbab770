/*
 * Writes the institution id and base URL as string values into an existing SOFTWARE key under
 * HKEY_LOCAL_MACHINE, picking the 64-bit registry view on a 64-bit OS.
 */
using Microsoft.Win32;
using System;

namespace ImprovedSetup.RegistryManager
{
    public static class RegistryManager
    {
        public static void SaveInstitutionId(string value)
        {
            SaveInRegistry("InstitutionId", value);
        }

        public static void SaveBaseUrl(string value)
        {
            SaveInRegistry("BaseUrl", value);
        }

        private static void SaveInRegistry(string property, string value)
        {
            // Opening with write access can throw when the process lacks permission; OpenSubKey
            // does not create the key, so a missing key makes the save a silent no-op.
            var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)
                .OpenSubKey("SOFTWARE\\Elmerix", true);
            if (key != null)
            {
                key.SetValue(property, value, RegistryValueKind.String);
                key.Close();
            }
        }
    }
}
