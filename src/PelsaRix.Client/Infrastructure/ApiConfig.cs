namespace PelsaRix.Client.Infrastructure
{
    /// <summary>
    /// API paths for calls that name a path rather than a full URL; they are joined to
    /// ConstantsComon.HomeApiUrl.
    /// </summary>
    public static class ApiConfig
    {
        public static class ApiPaths
        {
            /// <summary>
            /// Creates a support ticket from a multipart form (ClientId, Subject, Message,
            /// Operations, File).
            /// </summary>
            public const string CreateEcuSupport = "/api/Support/upload-ticket";
        }
    }
}
