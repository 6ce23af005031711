/*
 * Three logon states: logged out, logon aborted, and logged in.
 */
namespace IBardService
{
    internal enum LogonStatus
    {
        Logout,
        LogonAborted,
        LoggedIn
    }
}
