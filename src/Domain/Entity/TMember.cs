namespace CustomerLibrary.Domain.Entity
{
    /// <summary>
    /// A member's registration details: scheme, personal dates and validity.
    /// </summary>
    public class TMember
    {
        public DateTime REG_DATE { get; set; }
        public string ValidateSchemeID { get; set; }
        public string GENDER { get; set; }
        public DateTime? DOB { get; set; }
        public DateTime? WAD { get; set; }
        public string OFFICE { get; set; }
        public DateTime VALIDITY { get; set; }
    }
}
