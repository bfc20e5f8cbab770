using ImprovedSetup.RegistryAccess;
using ImprovedSetup.Utilities.Http;
using Microsoft.Win32;
using System.Net;
using System.Net.Security;
using Xunit;

namespace ImprovedSetup.Tests
{
    /// <summary>
    /// Runs against Mono's file-backed registry, which MONO_REGISTRY_PATH points at a temporary folder.
    /// </summary>
    [Collection("Registry and session")]
    public class RegistryTests
    {
        private static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        [Fact]
        public void SavedInstitutionIdAndBaseUrlAreReadBack()
        {
            LocalMachine.CreateSubKey(RegistryConstants.ElmerixRegistryRoot).Close();
            try
            {
                RegistryManager.RegistryManager.SaveInstitutionId("demo");
                RegistryManager.RegistryManager.SaveBaseUrl("https://demo.jallatia.example/");

                Assert.Equal("demo", RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, "InstitutionId"));
                Assert.Equal("https://demo.jallatia.example/", RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, "BaseUrl"));
            }
            finally
            {
                LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);
            }
        }

        [Fact]
        public void NothingIsSavedWhenTheElmerixKeyIsMissing()
        {
            LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);

            RegistryManager.RegistryManager.SaveInstitutionId("demo");

            Assert.Null(RegistryReader.ReadFromRegistry(RegistryConstants.ElmerixRegistryRoot, "InstitutionId"));
            Assert.Null(LocalMachine.OpenSubKey(RegistryConstants.ElmerixRegistryRoot));
        }

        [Fact]
        public void IgnoreCertificateErrorsOnInstallsACallbackThatAcceptsCertificateErrors()
        {
            using (RegistryKey key = LocalMachine.CreateSubKey(RegistryConstants.ElmerixRegistryRoot))
            {
                key.SetValue(RegistryConstants.IgnoreCertificateErrors, "1");
            }
            try
            {
                IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
                Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));

                IgnoreCertificateErrorsHandler.RemoveServerCertificateValidationCallback();
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            }
            finally
            {
                LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);
            }
        }

        [Fact]
        public void IgnoreCertificateErrorsOffOrMissingInstallsNothing()
        {
            using (RegistryKey key = LocalMachine.CreateSubKey(RegistryConstants.ElmerixRegistryRoot))
            {
                key.SetValue(RegistryConstants.IgnoreCertificateErrors, "0");
            }
            try
            {
                IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);

                LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);
                IgnoreCertificateErrorsHandler.AddServerCertificateValidationCallback();
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            }
            finally
            {
                LocalMachine.DeleteSubKeyTree(RegistryConstants.ElmerixRegistryRoot, false);
            }
        }
    }
}
