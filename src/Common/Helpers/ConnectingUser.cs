namespace CustomerLibrary.Common.Helpers
{
    /// <summary>
    /// The signed-in user of a request: the name, the profile from the users table, the company's
    /// connection string and its settings.
    /// </summary>
    public class ConnectingUser
    {
        public string user { get; set; }
        public UserProfile userProfile { get; set; }
        public string userConnectionString { get; set; }
        public SystemSettings systemsettings { get; set; }
    }

    public class UserProfile
    {
        public string username { get; set; }
        public string division { get; set; }
        public string userDivision { get; set; }
        public int ISMAIN { get; set; }
        public PhiscalYearInfo PhiscalYearInfo { get; set; }
    }

    public class PhiscalYearInfo
    {
        public string PhiscalID { get; set; }
    }
}
