using ImprovedSetup.RegistryAccess;
using Microsoft.Win32;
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
    }
}
