namespace bigpimpin.Helper
{
    /// <summary>
    /// Kinds of blackmail leverage. Saved as ints, so the values stay fixed.
    /// </summary>
    public enum BlackmailTargetClass
    {
        BusinessOwner = 0,
        Cop,
        Mayor,
        Priest,
    }
}
