namespace Cluster
{
    /// <summary>
    /// The severity an event of a log tier is written with.
    /// </summary>
    internal static class LogCategoryMapper
    {
        public static Severity A(Tier tier)
        {
            switch (tier)
            {
                case Tier.Tertiary: return Severity.Error;
                case Tier.Secondary: return Severity.Warning;
                case Tier.Primary: return Severity.Information;
                default: return Severity.Debug;
            }
        }
    }
}
