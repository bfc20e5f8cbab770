/*
 * Turns off TLS certificate checking process-wide when the IgnoreCertificateErrors registry value
 * is set, by hooking a validation callback that always returns true into ServicePointManager. Add
 * and Remove each read the registry value again, so removal only happens if the value still reads
 * as on. Any value other than empty or "0" counts as on, so "1" and also "false" enable it.
 */
using ImprovedSetup.RegistryAccess;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ImprovedSetup.Utilities.Http
{
    public static class IgnoreCertificateErrorsHandler
    {
        /// <summary>
        /// Adds a callback to the security policymanager to bypass 
        /// SSL certificate errors (invalid certificate)
        /// </summary>
        public static void AddServerCertificateValidationCallback()
        {
            if (IgnoreCertificateErrors())
            {
                // The callback is static, so it affects every later connection whose certificate
                // is checked through ServicePointManager, not only this program's downloads.
                ServicePointManager.ServerCertificateValidationCallback += IgnoreValidateCertificateErrors;
            }
        }

        /// <summary>
        /// Removes the callback set for the security policymanager bypass 
        /// SSL certificate errors (invalid certificate)
        /// </summary>
        public static void RemoveServerCertificateValidationCallback()
        {
            if (IgnoreCertificateErrors())
            {
                ServicePointManager.ServerCertificateValidationCallback -= IgnoreValidateCertificateErrors;
                // Setting null after the removal also drops any other callback that other code
                // registered.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        private static bool IgnoreCertificateErrors()
        {
            bool ignoreCertificateErrors = false;
            // A missing key or value reads as null and counts as off.
            string ignoreCertificateErrorsValue = RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, RegistryConstants.IgnoreCertificateErrors);
            if (!string.IsNullOrEmpty(ignoreCertificateErrorsValue) && !ignoreCertificateErrorsValue.Equals("0"))
            {
                ignoreCertificateErrors = true;
            }
            return ignoreCertificateErrors;
        }

        private static bool IgnoreValidateCertificateErrors(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => true;
    }
}
