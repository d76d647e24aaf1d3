namespace ObbeTra.Service;

/// <summary>The verdict of <see cref="AccountPlan.Evaluate"/>.</summary>
public enum DemotionOutcome
{
    ShouldDemote,
    AlreadyStandard,
    /// <summary>
    /// Tests give this when the account is missing, built in, or the last usable admin.
    /// </summary>
    Unsafe,
}
