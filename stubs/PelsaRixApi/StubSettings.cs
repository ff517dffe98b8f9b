using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// The stand-in's own settings, read from the "Stub" configuration section (appsettings.json,
    /// "--Stub:Key=value" on the command line, or "Stub__Key" in the environment) and changeable
    /// at run time through POST /stub/settings. The defaults below apply when a key is absent.
    /// </summary>
    public class StubSettings
    {
        /// <summary>Largest single file the support endpoints accept.</summary>
        public const long MaxUploadBytes = 20L * 1024 * 1024;

        public string ApiVersion { get; set; }
        public string MinClientVersion { get; set; } = "1.0.0";
        public string LatestAppVersion { get; set; } = "1.0.0";
        public string UpdatePageUrl { get; set; } = "http://localhost:5080/download";
        public string Environment { get; set; }
        public string Commit { get; set; }
        public string BuildDate { get; set; }
        public int AccessTokenSeconds { get; set; } = 15 * 60;
        public int RefreshTokenSeconds { get; set; } = 14 * 24 * 60 * 60;
        public int CodeLifetimeSeconds { get; set; } = 10 * 60;
        public int ResendCooldownSeconds { get; set; } = 120;
        public string Currency { get; set; } = "EUR";

        public static StubSettings FromConfiguration(IConfiguration configuration, string environmentName)
        {
            var settings = new StubSettings();

            // The version and commit come from this build: "1.0.0+abc123" gives "1.0.0" and "abc123".
            var assembly = typeof(StubSettings).Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
            var plus = informational.IndexOf('+');
            settings.ApiVersion = plus >= 0 ? informational.Substring(0, plus) : informational;
            settings.Commit = plus >= 0 ? informational.Substring(plus + 1) : "local";
            settings.BuildDate = File.Exists(assembly.Location)
                ? File.GetLastWriteTimeUtc(assembly.Location).ToString("yyyy-MM-dd")
                : DateTime.UtcNow.ToString("yyyy-MM-dd");
            settings.Environment = environmentName;

            configuration.GetSection("Stub").Bind(settings);
            return settings;
        }
    }
}
