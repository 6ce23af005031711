// Stand-in for the product's web services and sign-in (SSO) server: accounts come from the accounts file named in serversConfiguration.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IBardCommon.Exceptions.Credentials;
using IBardCoreStructure.Configuration;
using IBardCoreStructure.DataModel.LocalModel;
using IBardCoreStructure.RemoteCommunication;
using IBardCoreStructure.Subsystems;
using ServiceClientCommon.Exceptions;

namespace IBardCore.Communication.WebServices
{
    public interface IStaticDataProvider
    {
        SSOLogOnResult LogOnToSSO(IAuthCredentials credentials);
        UrlsByLang GetUrlsByLang();
    }

    [Serializable]
    public class SSOLogOnResult
    {
        public string UserHash { get; set; }
        public string Email { get; set; }
        public string SystemLogin { get; set; }
        public bool IsCorporate { get; set; }
    }

    [Serializable]
    public class UrlsByLang
    {
        public string RsyncAdress { get; set; }
    }

    /// <summary>
    /// Each line of the accounts file is "login;password;email;system login;corporate"
    /// (corporate: true or false); lines starting with # are comments.
    /// </summary>
    public class Consumer : IStaticDataProvider
    {
        public Consumer(IServersAddressing addressing, IIB24Profiles profiles)
        {
        }

        public SSOLogOnResult LogOnToSSO(IAuthCredentials credentials)
        {
            var plain = credentials as IPlainAuthCredentials;
            var auto = credentials as IAutoAuthCredentials;
            if (string.IsNullOrEmpty(credentials.Login) || (plain != null && string.IsNullOrEmpty(plain.Password)))
            {
                throw new InvalidLogonArgumentsException("Login and password must not be empty");
            }

            string[] account = File.ReadAllLines(ServersConfigurationSection.GetConfiguration().AccountsFile)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(';'))
                .FirstOrDefault(fields => plain != null
                                              ? fields[0] == plain.Login && fields[1] == plain.Password
                                              : auto != null && UserHash(fields[0]) == auto.SSOUserHash);
            if (account == null)
            {
                throw new InvalidCredentialsException("Invalid login or password of " + credentials.Login);
            }
            return new SSOLogOnResult { UserHash = UserHash(account[0]), Email = account[2], SystemLogin = account[3], IsCorporate = bool.Parse(account[4]) };
        }

        public UrlsByLang GetUrlsByLang()
        {
            return new UrlsByLang { RsyncAdress = ServersConfigurationSection.GetConfiguration().RsyncAddress };
        }

        static string UserHash(string login)
        {
            byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(login));
            return BitConverter.ToString(digest).Replace("-", "");
        }
    }
}
