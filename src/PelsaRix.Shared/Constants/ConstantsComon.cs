using System;

namespace PelsaRix.Shared.Constants
{
    public static class ConstantsComon
    {
        public const string AppVersion = "1.0.0";

        /// <summary>
        /// The API's base address: the PELSARIX_API_URL environment variable, else the local
        /// server on port 5080.
        /// </summary>
        public static string HomeApiUrl =>
            (Environment.GetEnvironmentVariable("PELSARIX_API_URL") ?? "http://localhost:5080").TrimEnd('/');

        public static class Api
        {
            public static string UserApiUrlAuth => HomeApiUrl + "/api/auth/login";
            public static string UserApiUrlRegister => HomeApiUrl + "/api/auth/register";
            public static string UserApiUrlVerifyEmail => HomeApiUrl + "/api/auth/verify-email";
            public static string UserApiUrlResendVerification => HomeApiUrl + "/api/auth/resend-verification";
            public static string UserApiUrlRefresh => HomeApiUrl + "/api/auth/refresh";

            public static string OriFilesSearchUrl => HomeApiUrl + "/api/orifiles/search";
            public static string OriFilesDownloadUrl => HomeApiUrl + "/api/orifiles/download";

            public static string TicketApi => HomeApiUrl + "/api/Support/tickets";
            public static string SupportApiUrlUploadTicket => HomeApiUrl + "/api/Support/upload-ticket";

            public static string DtcVersionUrl => HomeApiUrl + "/api/data/dtc/version";
            public static string DtcDownloadUrl => HomeApiUrl + "/api/data/dtc/download";
            public static string EcuInfosVersionUrl => HomeApiUrl + "/api/data/ecu-infos/version";
            public static string EcuInfosDownloadUrl => HomeApiUrl + "/api/data/ecu-infos/download";
            public static string EcuCloningVersionUrl => HomeApiUrl + "/api/data/ecu-cloning/version";
            public static string EcuCloningDownloadUrl => HomeApiUrl + "/api/data/ecu-cloning/download";
            public static string VehiclesVersionUrl => HomeApiUrl + "/api/data/vehicles/version";
            public static string VehiclesDownloadUrl => HomeApiUrl + "/api/data/vehicles/download";
            public static string HelpVersionUrl => HomeApiUrl + "/api/data/help/version";
            public static string HelpDownloadUrl => HomeApiUrl + "/api/data/help/download";
        }

        public static class CategoryNames
        {
            public const string Ecu = "ECU";
            public const string DamosCalibration = "DAMOS_CALIBRATION";
        }
    }
}
