namespace bigpimpin.Brothel
{
    /// <summary>
    /// The four escort tiers. Saved as ints and used as indexes 0..3, so the values stay fixed.
    /// </summary>
    public enum EscortTier
    {
        Street = 0,
        Madam = 1,
        Executive = 2,
        Presidential = 3,
    }
}
