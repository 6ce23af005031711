// Stand-in for the MiddleLayerSubsystems library: saved default users, profile mapping and proxy settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IBardCore;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.Proxy;
using IBardCoreStructure.Subsystems;

namespace IBardCoreStructure.Subsystems
{
    public interface IIB24Profiles
    {
        ICollection<IAuthCredentials> GetDefaultUsers();
        void AddDefaultUser(IAutoAuthCredentials user);
    }
}

namespace IBardCoreStructure.Proxy
{
    public interface IProxyProperties
    {
        string Address { get; }
        int Port { get; }
        string UserName { get; }
        string Password { get; }
    }

    [Serializable]
    public class ProxyProperties : IProxyProperties
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

namespace MiddleLayerSubsystems
{
    /// <summary>
    /// Default (auto-login) users, kept in profiles.dat in the data folder, one
    /// "login TAB sid TAB sign-in hash" line each.
    /// </summary>
    public class IB24Profiles : IIB24Profiles
    {
        readonly object _lock = new object();

        public ICollection<IAuthCredentials> GetDefaultUsers()
        {
            lock (_lock)
            {
                return ReadUsers().Cast<IAuthCredentials>().ToList();
            }
        }

        public void AddDefaultUser(IAutoAuthCredentials user)
        {
            lock (_lock)
            {
                List<IAutoAuthCredentials> users = ReadUsers().Where(u => u.Login != user.Login).ToList();
                users.Add(user);
                File.WriteAllLines(CoreSettings.ProfilesFilePath, users.Select(u => string.Join("\t", u.Login, u.Sid, u.SSOUserHash)));
            }
        }

        static List<IAutoAuthCredentials> ReadUsers()
        {
            if (!File.Exists(CoreSettings.ProfilesFilePath))
            {
                return new List<IAutoAuthCredentials>();
            }
            return File.ReadAllLines(CoreSettings.ProfilesFilePath)
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length == 3)
                .Select(fields => (IAutoAuthCredentials)new AutoAuthCredentials(fields[0], fields[1], fields[2]))
                .ToList();
        }
    }

    public class ProfilesMappingManager
    {
        public ProfilesMappingManager(IB24Profiles profiles)
        {
        }

        /// <summary>
        /// The profile of a user is named by a digest of its sign-in hash.
        /// </summary>
        public string GetProfileHash(string ssoUserHash)
        {
            byte[] digest = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(ssoUserHash));
            return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
        }
    }
}

namespace MiddleLayerSubsystems.Proxy
{
    /// <summary>
    /// The proxy that the service's connections go through, kept in the application settings.
    /// </summary>
    public static class IBard24Proxy
    {
        public static IProxyProperties DefaultProxyProperties { get; set; }

        public static void LoadProxy(IApplicationSettings settings)
        {
            string address = settings.GetValue("ProxyAddress");
            DefaultProxyProperties = string.IsNullOrEmpty(address)
                ? null
                : new ProxyProperties
                {
                    Address = address,
                    Port = int.Parse(settings.GetValue("ProxyPort")),
                    UserName = settings.GetValue("ProxyUserName"),
                    Password = settings.GetValue("ProxyPassword")
                };
        }

        public static void SaveProxy(IApplicationSettings settings)
        {
            IProxyProperties proxy = DefaultProxyProperties ?? new ProxyProperties();
            settings.SetValue("ProxyAddress", proxy.Address ?? "");
            settings.SetValue("ProxyPort", proxy.Port.ToString());
            settings.SetValue("ProxyUserName", proxy.UserName ?? "");
            settings.SetValue("ProxyPassword", proxy.Password ?? "");
        }
    }

    public class TcpClientFactory
    {
    }
}
