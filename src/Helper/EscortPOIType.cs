namespace bigpimpin.Helper
{
    /// <summary>
    /// Kinds of points of interest an escort can roam to.
    /// </summary>
    public enum EscortPOIType
    {
        Generic = 0,
        ATM,
        VendingMachine,
        Bar,
        PropertyCrime,
        RU18Patron,
    }
}
