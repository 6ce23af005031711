// Stand-in for the IBardCore library: settings, addressing and certificate checks of the service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using iBard24;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.RemoteCommunication;
using Microsoft.Win32;

namespace IBardCore
{
    public static class CoreSettings
    {
        public const string LogServiceFileName = "IBardService.log";

        public static string UserDataDirectory { get; set; }
        public static string TempDir { get; set; }
        public static string SharedDataDirectory { get; set; }

        public static string TrustedApplicationsFilePath
        {
            get { return Path.Combine(UserDataDirectory, FileNames.TrustedApplicationsFileName); }
        }

        public static string ProfilesFilePath
        {
            get { return Path.Combine(UserDataDirectory, FileNames.ProfilesFileName); }
        }
    }

    /// <summary>
    /// Settings kept in the machine's registry, under SOFTWARE\iBard24.
    /// </summary>
    public class RegistyApplicationSettings : IApplicationSettings
    {
        internal const string KeyName = @"SOFTWARE\iBard24";

        public string GetValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        public void SetValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue(name, value);
            }
        }
    }

    public static class RegistryIBardSettingsProxy
    {
        /// <summary>
        /// Where the installer put the application, else the folder of the running program.
        /// </summary>
        public static string InstallationPath
        {
            get { return new RegistyApplicationSettings().GetValue("InstallationPath") ?? AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

namespace IBardCore.Application
{
    public static class CertificateValidator
    {
        public static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}

namespace IBardCore.Communication
{
    public class RSWSServersAddressing : IServersAddressing
    {
        readonly Dictionary<AddressName, string[]> _addresses = new Dictionary<AddressName, string[]>();

        public RSWSServersAddressing(ServersConfigurationSection configuration)
        {
        }

        public void ConfigureAddresses(AddressName name, string[] addresses)
        {
            _addresses[name] = addresses;
        }

        public string[] GetAddresses(AddressName name)
        {
            return _addresses[name];
        }
    }
}

namespace IBardCoreStructure.Configuration
{
    /// <summary>
    /// The serversConfiguration section of the service's config: the accounts file of the
    /// sign-in stand-in and the rsync address (the folder that receives reports).
    /// </summary>
    public class ServersConfigurationSection : ConfigurationSection
    {
        public static ServersConfigurationSection GetConfiguration()
        {
            return (ServersConfigurationSection)ConfigurationManager.GetSection("serversConfiguration");
        }

        [ConfigurationProperty("accountsFile", IsRequired = true)]
        public string AccountsFile
        {
            get { return FullPath((string)this["accountsFile"]); }
        }

        [ConfigurationProperty("rsyncAddress", IsRequired = true)]
        public string RsyncAddress
        {
            get { return FullPath((string)this["rsyncAddress"]); }
        }

        static string FullPath(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
