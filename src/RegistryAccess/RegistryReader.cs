/*
 * Reads one value from a key under HKEY_LOCAL_MACHINE and returns it as text, or null when the key
 * or the value is absent.
 */
using Microsoft.Win32;

namespace ImprovedSetup.RegistryAccess
{
    public class RegistryReader
    {
        public static string ReadFromRegistry(string key, string value)
        {
            return Read(RegistryHive.LocalMachine, key, value);
        }

        private static string Read(RegistryHive root, string key, string property)
        {
            // The 64-bit view is forced so a 32-bit process reads the same key as a 64-bit one and
            // is not redirected.
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(root, RegistryView.Registry64))
            {
                if (localKey != null)
                {
                    using (RegistryKey targetKey = localKey.OpenSubKey(key))
                    {
                        if (targetKey != null)
                        {
                            object value = targetKey.GetValue(property);
                            if (value != null)
                            {
                                // Non-string values become text through ToString; for example, a
                                // DWORD 1 becomes "1".
                                return value.ToString();
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
