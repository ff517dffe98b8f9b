/*
 * Holds version details reported by the server: the minimum client version, build data, and an
 * optional latest app version and update page.
 */
using System;

namespace PelsaRix.Client.Models
{
    public class ApiSystemVersionInfo
    {
        public string Version { get; set; }

        public string MinClientVersion { get; set; }

        public string BuildDate { get; set; }

        public string Environment { get; set; }

        public string Commit { get; set; }

        public string? LatestAppVersion { get; set; }

        public string? UpdatePageUrl { get; set; }
    }
}
