/*
 * Tests saving the institution ID and base URL, and the IgnoreCertificateErrors switch that
 * installs a certificate validation callback or leaves none. The constructor and Dispose both
 * delete the root key tree, so each test starts empty and builds only what it needs. Sharing a
 * collection with the hub tests stops xUnit from running both classes at once.
 */
using ImprovedSetup.RegistryAccess;
using ImprovedSetup.Utilities.Http;
using Microsoft.Win32;
using System;
using System.Net;
using System.Net.Security;
using Xunit;

namespace ImprovedSetup.Tests
{
    /// <summary>
    /// Runs against Mono's file-backed registry, which MONO_REGISTRY_PATH points at a temporary folder.
    /// Each test starts and ends with no Elmerix key.
    /// </summary>
    [Collection("Registry and session")]
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// The 64-bit view of the local machine hive, opened anew on each use.
        /// </summary>
        private static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public RegistryTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Passing false means a missing key is not an error, so cleanup works whether or not a
            // test created it.
            LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);
        }

        private static void SetIgnoreCertificateErrors(string value)
        {
            using (RegistryKey key = LocalMachine.CreateSubKey(RegistryConstants.ElmerixRegistryRoot))
            {
                key.SetValue(RegistryConstants.IgnoreCertificateErrors, value);
            }
        }

        [Fact]
        public void SavedInstitutionIdAndBaseUrlAreReadBack()
        {
            // Saving writes only into an existing root key, as the next test shows, so the key is
            // created first.
            LocalMachine.CreateSubKey(RegistryConstants.ElmerixRegistryRoot).Close();

            RegistryManager.RegistryManager.SaveInstitutionId("demo");
            RegistryManager.RegistryManager.SaveBaseUrl("https://demo.jallatia.example/");

            Assert.Equal("demo", RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, "InstitutionId"));
            Assert.Equal("https://demo.jallatia.example/", RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, "BaseUrl"));
        }

        [Fact]
        public void NothingIsSavedWhenTheElmerixKeyIsMissing()
        {
            // With no root key, saving must leave the key absent rather than create it.
            RegistryManager.RegistryManager.SaveInstitutionId("demo");

            Assert.Null(LocalMachine.OpenSubKey(RegistryConstants.ElmerixRegistryRoot));
        }

        [Fact]
        public void IgnoreCertificateErrorsOnInstallsACallbackThatAcceptsCertificateErrors()
        {
            SetIgnoreCertificateErrors("1");

            IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
            // The callback is called with a null sender, certificate and chain, and must return
            // true for a chain error.
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));

            IgnoreCertificateErrorsHandler.RemoveServerCertificateValidationCallback();
            // Removing it is expected to leave no callback at all.
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void IgnoreCertificateErrorsOffOrMissingInstallsNothing()
        {
            SetIgnoreCertificateErrors("0");
            IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
            // A value of "0" must install nothing.
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);

            // Dispose removes the key, so the next call checks the case with no value at all.
            Dispose();
            IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }
    }
}
