/*
 * Declares two restart operations: an immediate restart and a restart request.
 */
namespace IBardService
{
    internal interface IAppRestarter
    {
        void RestartNow();
        void RequestRestart();
    }
}
