// Stand-in for the credential types of the IBardCoreStructure library, passed from front ends to the service.
using System;

namespace IBardCoreStructure.DataModel.LocalModel
{
    public interface IAuthCredentials
    {
        string Login { get; }
        string Sid { get; }
        void Accept(IAuthCredentialsVisitor visitor);
    }

    public interface IPlainAuthCredentials : IAuthCredentials
    {
        string Password { get; }
    }

    public interface IAutoAuthCredentials : IAuthCredentials
    {
        string SSOUserHash { get; }
    }

    public interface IAuthCredentialsVisitor
    {
        void VisitPlainAuthCredentials(IPlainAuthCredentials aac);
        void VisitAutoAuthCredentials(IAutoAuthCredentials aac);
        void VisitAuthCredentials(IAuthCredentials aac);
    }

    /// <summary>
    /// Login and password as the user typed them.
    /// </summary>
    [Serializable]
    public class PlainAuthCredentials : IPlainAuthCredentials
    {
        public PlainAuthCredentials(string login, string password, string sid)
        {
            Login = login;
            Password = password;
            Sid = sid;
        }

        public string Login { get; private set; }
        public string Password { get; private set; }
        public string Sid { get; private set; }

        public void Accept(IAuthCredentialsVisitor visitor)
        {
            visitor.VisitPlainAuthCredentials(this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as PlainAuthCredentials;
            return other != null && other.Login == Login && other.Password == Password && other.Sid == Sid;
        }

        public override int GetHashCode()
        {
            return (Login ?? "").GetHashCode();
        }
    }

    /// <summary>
    /// A saved user that logs on again by the hash the sign-in service gave it.
    /// </summary>
    [Serializable]
    public class AutoAuthCredentials : IAutoAuthCredentials
    {
        public AutoAuthCredentials(string login, string sid, string ssoUserHash)
        {
            Login = login;
            Sid = sid;
            SSOUserHash = ssoUserHash;
        }

        public string Login { get; private set; }
        public string Sid { get; private set; }
        public string SSOUserHash { get; private set; }

        public void Accept(IAuthCredentialsVisitor visitor)
        {
            visitor.VisitAutoAuthCredentials(this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as AutoAuthCredentials;
            return other != null && other.Login == Login && other.Sid == Sid && other.SSOUserHash == SSOUserHash;
        }

        public override int GetHashCode()
        {
            return (SSOUserHash ?? "").GetHashCode();
        }
    }
}
