namespace QuareRio.SELNOVEL.Licensing
{
    /// <summary>
    /// Outcome of a licence check; only TrialActive and Licensed allow production.
    /// </summary>
    internal enum LicenseStateKind
    {
        TrialActive,
        TrialExpired,
        Licensed,
        Corrupt,
        ClockRollback,
        InvalidActivation
    }
}
