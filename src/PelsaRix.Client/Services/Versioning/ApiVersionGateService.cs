/*
 * Fetches the server's version document from the home API and decides whether this client version
 * may run against it. Each failure point returns a Failed result with its own code rather than
 * throwing: HTTP status, network error, timeout, empty body, bad payload or an unparsable version.
 * Versions on both sides are reduced to major.minor.build by NormalizeVersion and TryParseVersion
 * before they are compared. A later app version is reported as an update only when the client
 * already meets the minimum.
 */
using PelsaRix.Client.Helper;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PelsaRix.Client.Services.Versioning
{
    /// <summary>
    /// Calls the public system/version endpoint and validates client version against server policy.
    /// </summary>
    public static class ApiVersionGateService
    {
        /// <summary>
        /// One client is shared by all checks; its 10-second timeout surfaces as a
        /// TaskCanceledException, which is mapped to "timeout" below.
        /// </summary>
        private static readonly HttpClient VersionCheckClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// TrimEnd avoids a double slash when the configured base URL already ends with one.
        /// </summary>
        private static readonly string SystemVersionUrl =
            $"{PelsaRix.Shared.Constants.ConstantsComon.HomeApiUrl.TrimEnd('/')}/api/system/version";

        public static async Task<ApiVersionGateResult> CheckCompatibilityAsync(string expectedClientVersion)
        {
            string responseString;

            try
            {
                using (var response = await VersionCheckClient.GetAsync(SystemVersionUrl))
                {
                    // A non-success status returns before the body is read, and only the caller's
                    // version is reported.
                    if (!response.IsSuccessStatusCode)
                    {
                        return ApiVersionGateResult.Failed(
                            expectedClientVersion,
                            null,
                            null,
                            null,
                            null,
                            "endpoint_http_error");
                    }

                    responseString = await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Log($"API version check network error: {ex.Message}");
                return ApiVersionGateResult.Failed(expectedClientVersion, null, null, null, null, "network_error");
            }
            catch (TaskCanceledException)
            {
                AppLogger.Log("API version check timeout.");
                return ApiVersionGateResult.Failed(expectedClientVersion, null, null, null, null, "timeout");
            }

            // An empty or whitespace body is reported separately from a payload that deserializes
            // to null.
            if (string.IsNullOrWhiteSpace(responseString))
            {
                return ApiVersionGateResult.Failed(expectedClientVersion, null, null, null, null, "no_response");
            }

            // Any exception while parsing or comparing, including malformed JSON, is logged and
            // reported as "deserialization_error" with the version exactly as the caller passed
            // it.
            try
            {
                var versionInfo = JsonConvert.DeserializeObject<Models.ApiSystemVersionInfo>(responseString);
                if (versionInfo == null)
                {
                    return ApiVersionGateResult.Failed(expectedClientVersion, null, null, null, null, "invalid_payload");
                }

                // The client's own version is checked only after the payload. So an unusable
                // client string still reports the server's normalized versions, with the code
                // "invalid_client_version".
                if (!TryParseVersion(expectedClientVersion, out var expectedSemVer, out var normalizedExpectedClientVersion))
                {
                    return ApiVersionGateResult.Failed(
                        expectedClientVersion,
                        NormalizeVersion(versionInfo.Version),
                        NormalizeVersion(versionInfo.MinClientVersion),
                        versionInfo.Environment,
                        versionInfo.BuildDate,
                        "invalid_client_version");
                }

                // At this point the expected version is already normalized, while the minimum is
                // passed back raw because it could not be normalized.
                if (!TryParseVersion(versionInfo.MinClientVersion, out var minClientSemVer, out var minClientVersion))
                {
                    return ApiVersionGateResult.Failed(
                        normalizedExpectedClientVersion,
                        NormalizeVersion(versionInfo.Version),
                        versionInfo.MinClientVersion,
                        versionInfo.Environment,
                        versionInfo.BuildDate,
                        "invalid_min_client_version");
                }

                var normalizedApiVersion = NormalizeVersion(versionInfo.Version);
                var isCompatible = expectedSemVer >= minClientSemVer;

                var isUpdateAvailable = false;
                string normalizedLatestAppVersion = null;
                // A missing or unparsable latest version leaves IsUpdateAvailable false and
                // LatestAppVersion null without failing the check. With latest "1.5.0-beta+abc",
                // normalized to 1.5.0, the compatible 1.4.2 client above gets an update flag; a
                // client below the minimum never does.
                if (!string.IsNullOrWhiteSpace(versionInfo.LatestAppVersion) && TryParseVersion(versionInfo.LatestAppVersion, out Version latestAppSemVer, out var latestAppVersion))
                {
                    isUpdateAvailable = isCompatible && expectedSemVer < latestAppSemVer;
                    normalizedLatestAppVersion = latestAppVersion;
                }

                return new ApiVersionGateResult
                {
                    IsCompatible = isCompatible,
                    ExpectedClientVersion = normalizedExpectedClientVersion,
                    ApiVersion = normalizedApiVersion,
                    MinClientVersion = minClientVersion,
                    Environment = versionInfo.Environment,
                    BuildDate = versionInfo.BuildDate,
                    Commit = versionInfo.Commit,
                    FailureCode = isCompatible ? null : "client_below_min_version",
                    IsUpdateAvailable = isUpdateAvailable,
                    LatestAppVersion = normalizedLatestAppVersion,
                    UpdatePageUrl = versionInfo.UpdatePageUrl
                };
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ApiVersionGateService.CheckCompatibilityAsync", ex);
                return ApiVersionGateResult.Failed(expectedClientVersion, null, null, null, null, "deserialization_error");
            }
        }

        /// <summary>
        /// Returns the value both as a three-part Version for comparisons and as its
        /// "major.minor.build" string. Blank or unusable input returns false and leaves both
        /// outputs null. Building the Version from three parts drops any revision, so it compares
        /// equal to values sharing the first three numbers.
        /// </summary>
        private static bool TryParseVersion(string value, out Version version, out string normalized)
        {
            version = null;
            normalized = null;

            var normalizedByDotNetRules = NormalizeVersion(value);
            if (string.IsNullOrWhiteSpace(normalizedByDotNetRules))
            {
                return false;
            }

            if (!Version.TryParse(normalizedByDotNetRules, out var parsedVersion))
            {
                return false;
            }

            var major = parsedVersion.Major;
            var minor = parsedVersion.Minor;
            // A missing build number counts as 0, matching the ".0" that NormalizeVersion appends
            // to two-part versions.
            var build = parsedVersion.Build >= 0 ? parsedVersion.Build : 0;

            version = new Version(major, minor, build);
            normalized = $"{major}.{minor}.{build}";
            return true;
        }

        /// <summary>
        /// Normalizes server/client semantic versions so comparisons ignore revision/build metadata.
        /// Supports values like "1.0", "1.0.0", "1.0.0.0", "1.0.3-beta+abc123".
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            // Null, empty or whitespace input gives null, which TryParseVersion reads as failure.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();
            // Build metadata after '+' is cut first, then any pre-release tag after '-'. For
            // example, "1.0.3-beta+abc123" becomes "1.0.3-beta" and then "1.0.3", so a pre-release
            // compares equal to its release.
            var plusIndex = normalized.IndexOf('+');
            if (plusIndex >= 0)
            {
                normalized = normalized.Substring(0, plusIndex);
            }

            var dashIndex = normalized.IndexOf('-');
            if (dashIndex >= 0)
            {
                normalized = normalized.Substring(0, dashIndex);
            }

            // Version.TryParse needs two to four numeric parts, so a single number such as "1", or
            // any leftover non-numeric text, returns null.
            if (!Version.TryParse(normalized, out var parsed))
            {
                return null;
            }

            if (parsed.Build >= 0)
            {
                return $"{parsed.Major}.{parsed.Minor}.{parsed.Build}";
            }

            // Build == -1 means the source string was major.minor, so keep it consistent.
            return $"{parsed.Major}.{parsed.Minor}.0";
        }
    }

    /// <summary>
    /// Result of startup API version compatibility check.
    /// </summary>
    public sealed class ApiVersionGateResult
    {
        public bool IsCompatible { get; set; }
        public string ExpectedClientVersion { get; set; }
        public string ApiVersion { get; set; }
        public string MinClientVersion { get; set; }
        public string Environment { get; set; }
        public string BuildDate { get; set; }
        public string Commit { get; set; }
        /// <summary>
        /// Null when the check succeeded; otherwise one of the short codes set by
        /// CheckCompatibilityAsync.
        /// </summary>
        public string FailureCode { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string LatestAppVersion { get; set; }
        public string UpdatePageUrl { get; set; }

        /// <summary>
        /// Builds a failed result in which Commit, LatestAppVersion and UpdatePageUrl stay null and
        /// IsUpdateAvailable stays false.
        /// </summary>
        public static ApiVersionGateResult Failed(
            string expectedClientVersion,
            string apiVersion,
            string minClientVersion,
            string environment,
            string buildDate,
            string failureCode)
        {
            return new ApiVersionGateResult
            {
                IsCompatible = false,
                ExpectedClientVersion = expectedClientVersion,
                ApiVersion = apiVersion,
                MinClientVersion = minClientVersion,
                Environment = environment,
                BuildDate = buildDate,
                FailureCode = failureCode
            };
        }
    }
}
