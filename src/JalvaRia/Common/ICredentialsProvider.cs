namespace JalvaRia.Common
{
    /// <summary>
    /// Asks the user to sign in; after GetCredentials, Cancelled or IsLoggedIn tells the outcome.
    /// </summary>
    public interface ICredentialsProvider
    {
        void GetCredentials(string username);
        bool Cancelled { get; }
        bool IsLoggedIn { get; }
        string Username { get; }
    }
}
