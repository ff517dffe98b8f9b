using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelsaRix.Shared.Constants;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// The reference data the client keeps in step after sign-in (DTC list, ECU infos, ECU cloning,
    /// vehicles, help): a version endpoint answering {"version": "..."} and a download endpoint per
    /// module. The stand-in serves its own copies from Data/ beside the program, each with its own
    /// metadata.version; help is served as a zip of Data/Help. The versions live in memory, one set
    /// per app, and POST /stub/data/{module}/version changes one (the served file then carries it).
    /// </summary>
    public static class DataEndpoints
    {
        public class VersionRequest
        {
            public string Version { get; set; }
        }

        private class DataModule
        {
            public string Name { get; set; }
            public string VersionUrl { get; set; }
            public string DownloadUrl { get; set; }
            /// <summary>The JSON file under Data/; for help, help.json under Data/Help.</summary>
            public string File { get; set; }
            public bool IsHelp { get; set; }
            public JsonNode Document { get; set; }
        }

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        public static void MapDataEndpoints(this IEndpointRouteBuilder app)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Data");
            if (!Directory.Exists(folder))
            {
                folder = Path.Combine(Directory.GetCurrentDirectory(), "Data");
            }
            var helpFolder = Path.Combine(folder, "Help");

            var modules = new List<DataModule>
            {
                new DataModule { Name = "dtc", VersionUrl = ConstantsComon.Api.DtcVersionUrl, DownloadUrl = ConstantsComon.Api.DtcDownloadUrl, File = Path.Combine(folder, "DtcList.json") },
                new DataModule { Name = "ecu-infos", VersionUrl = ConstantsComon.Api.EcuInfosVersionUrl, DownloadUrl = ConstantsComon.Api.EcuInfosDownloadUrl, File = Path.Combine(folder, "EcuListInfos.json") },
                new DataModule { Name = "ecu-cloning", VersionUrl = ConstantsComon.Api.EcuCloningVersionUrl, DownloadUrl = ConstantsComon.Api.EcuCloningDownloadUrl, File = Path.Combine(folder, "EcuCloneList.json") },
                new DataModule { Name = "vehicles", VersionUrl = ConstantsComon.Api.VehiclesVersionUrl, DownloadUrl = ConstantsComon.Api.VehiclesDownloadUrl, File = Path.Combine(folder, "vehicles-list.json") },
                new DataModule { Name = "help", VersionUrl = ConstantsComon.Api.HelpVersionUrl, DownloadUrl = ConstantsComon.Api.HelpDownloadUrl, File = Path.Combine(helpFolder, "help.json"), IsHelp = true }
            };

            // Read once per app, so a version changed through /stub/ stays with that app only.
            var sync = new object();
            foreach (var module in modules)
            {
                module.Document = JsonNode.Parse(File.ReadAllText(module.File));
            }

            foreach (var module in modules)
            {
                app.MapGet(Program.ApiPath(module.VersionUrl), () =>
                {
                    lock (sync)
                    {
                        return Results.Json(new { version = module.Document["metadata"]?["version"]?.GetValue<string>() });
                    }
                });

                app.MapGet(Program.ApiPath(module.DownloadUrl), () =>
                {
                    string json;
                    lock (sync)
                    {
                        json = module.Document.ToJsonString(WriteOptions);
                    }
                    return module.IsHelp
                        ? Results.File(BuildHelpZip(helpFolder, json), "application/zip", "help.zip")
                        : Results.Text(json, "application/json", Encoding.UTF8);
                });
            }

            app.MapPost("/stub/data/{module}/version", (string module, VersionRequest body) =>
            {
                var target = modules.FirstOrDefault(m => string.Equals(m.Name, module, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    return Results.Json(new { message = $"Unknown data module {module}; use one of {string.Join(", ", modules.Select(m => m.Name))}." }, statusCode: StatusCodes.Status404NotFound);
                }
                if (string.IsNullOrWhiteSpace(body?.Version))
                {
                    return Results.Json(new { message = "Version is required." }, statusCode: StatusCodes.Status400BadRequest);
                }

                lock (sync)
                {
                    target.Document["metadata"] ??= new JsonObject();
                    target.Document["metadata"]["version"] = body.Version;
                }
                return Results.Json(new { module = target.Name, version = body.Version });
            });
        }

        /// <summary>
        /// Every file of the help folder at the root of the zip, help.json as currently served.
        /// </summary>
        private static byte[] BuildHelpZip(string helpFolder, string helpJson)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var path in Directory.GetFiles(helpFolder).OrderBy(p => p, StringComparer.Ordinal))
                    {
                        var name = Path.GetFileName(path);
                        var content = name == "help.json" ? Encoding.UTF8.GetBytes(helpJson) : File.ReadAllBytes(path);
                        var entry = archive.CreateEntry(name, CompressionLevel.Fastest);
                        using (var stream = entry.Open())
                        {
                            stream.Write(content, 0, content.Length);
                        }
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
