namespace CustomerLibrary.Domain.Entity
{
    /// <summary>
    /// How a party's tax may be overridden; stored as its number in RMD_ACLIST_ADDITIONALINFO.taxOverrideMode.
    /// </summary>
    public enum TaxOverrideModeLibrary
    {
    }
}
