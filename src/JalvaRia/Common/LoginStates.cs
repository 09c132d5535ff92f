namespace JalvaRia.Common
{
    /// <summary>
    /// Outcome of a sign-in. The auth server's outcomes (AuthManager) and the login form's use
    /// different names for some of them; those names share the value.
    /// </summary>
    public enum LoginStates
    {
        Unauthenticated,
        Authenticated,
        BadCredentials,
        MismatchedLCIDs,
        ProxyAuthRequired,
        PartialContent,
        ConnectionProblem,
        Suspended,
        ServerError,
        Cancelled,
        Canceled = Cancelled,
        eUserCanceled = Cancelled,
        LoginOnline = Authenticated,
        FirstTimeLoginNewUserDeleteSyncFiles = MismatchedLCIDs
    }
}
