namespace PelsaRix.Client.Services.Search
{
    /// <summary>
    /// Search-related constants
    /// </summary>
    public static class SearchConstants
    {
        /// <summary>
        /// Minimum character count required for Part Number search
        /// </summary>
        public const int MinPartNumberLength = 6;

        /// <summary>
        /// Minimum character count required for Software Number search
        /// </summary>
        public const int MinSoftwareNumberLength = 4;

        /// <summary>
        /// Minimum character count required for Brand search
        /// </summary>
        public const int MinBrandLength = 3;

        /// <summary>
        /// Minimum character count required for ECU Build search
        /// </summary>
        public const int MinEcuBuildLength = 3;

        /// <summary>
        /// Minimum character count required for Vehicle Producer search
        /// </summary>
        public const int MinVehicleProducerLength = 3;
    }
}
