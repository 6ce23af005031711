// Stand-in for the exception types of the IBardCommon and IBardCoreStructure libraries.
using System;
using System.Runtime.Serialization;

namespace IBardCommon.Exceptions
{
    [Serializable]
    public class AccountException : Exception
    {
    }
}

namespace IBardCommon.Exceptions.Credentials
{
    [Serializable]
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message) { }
        protected InvalidCredentialsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace IBardCoreStructure.RemoteCommunication.Exceptions
{
    [Serializable]
    public class ConnectionLostException : Exception
    {
    }

    [Serializable]
    public class WebServiceLogOnFailedException : Exception
    {
    }
}

namespace IBardCoreStructure.RemoteCommunication.Exceptions.CriticalExceptions
{
    [Serializable]
    public class ClientVersionInvalidException : Exception
    {
    }
}
