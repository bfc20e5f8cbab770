using System.Reflection;

namespace ImprovedSetup.Core.Configuration.Product
{
    public static class ProductInformation
    {
        /// <summary>
        /// The setup's product name and version, as a User-Agent product token.
        /// </summary>
        public static string GetHttpHeaderUserAgentContent()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + "/" + assembly.GetName().Version;
        }
    }
}
