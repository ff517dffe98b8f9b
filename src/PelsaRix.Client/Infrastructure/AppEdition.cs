namespace PelsaRix.Client.Infrastructure
{
    /// <summary>
    /// Client-side edition enum.
    /// </summary>
    public enum AppEdition
    {
        /// <summary>
        /// Explicit values fix the numbering; FREE is the enum's default value.
        /// </summary>
        FREE = 0,
        LITE = 1,
        PRO = 2,
        Enterprise = 3
    }
}
