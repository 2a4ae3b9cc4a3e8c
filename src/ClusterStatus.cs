namespace FDD.Core
{
    /// <summary>
    /// State of one block of a map. Empty comes first, so a new map starts out empty.
    /// </summary>
    public enum ClusterStatus
    {
        Empty,
        NonFragmented,
        Fragmented,
        Active
    }
}
