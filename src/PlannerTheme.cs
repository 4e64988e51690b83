/// <summary>
/// Themes Decorate reads: Garden draws the cluster, Night the moon, Minimal nothing.
/// </summary>
internal enum PlannerTheme { Garden, Night, Minimal }
