// Stand-in for the iBard24 API library that other programs use to reach the service.
namespace iBard24.Api
{
    /// <summary>
    /// The calling program's own object, which the service calls back.
    /// </summary>
    public interface IApiCallback
    {
        void Ping();
    }
}
