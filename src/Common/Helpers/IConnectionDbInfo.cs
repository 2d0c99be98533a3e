namespace CustomerLibrary.Common.Helpers
{
    /// <summary>
    /// Gives the connection string of the company database the current request belongs to.
    /// </summary>
    public interface IConnectionDbInfo
    {
        string GetInitialConnection();
    }
}
