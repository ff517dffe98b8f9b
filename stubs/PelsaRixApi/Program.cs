// This program stands in for the PelsaRix API server, which can't be had. It is a small working
// replacement: an in-memory ASP.NET Core minimal API that answers exactly the endpoints the client
// calls, computing every answer from the request and its state. It is billing and sign-in as
// well, so every user's plan is Free and every balance is 0 unless a test's own call sets them
// through the stand-in-only endpoints under /stub/ (see StubOnlyEndpoints.cs). Verification codes
// it "sends" are written to the console.
//
// Start: dotnet run --project stubs/PelsaRixApi [-- --urls http://127.0.0.1:5099]
// Settings: the "Stub" section of appsettings.json, or --Stub:Key=value (see StubSettings.cs).

using System;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using PelsaRix.Shared.Constants;

namespace PelsaRix.StubApi
{
    public class Program
    {
        public const string DefaultUrl = "http://localhost:5080";

        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        /// <summary>
        /// Builds the stand-in without starting it, with state of its own. Without a "urls"
        /// setting (--urls, ASPNETCORE_URLS) it listens on <see cref="DefaultUrl"/>. In-process:
        /// <c>var app = Program.CreateApp(new[] { "--urls", "http://127.0.0.1:0" }); await
        /// app.StartAsync();</c> then <c>app.Urls</c> holds the bound address.
        /// </summary>
        public static WebApplication CreateApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            // Uploads over the 20 MB limit must reach the endpoints to be refused with their own
            // message instead of the server's default body limit.
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 200L * 1024 * 1024);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }

            // Absent members read as null on the client, so nulls are left out of the answers.
            builder.Services.ConfigureHttpJsonOptions(options =>
                options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);

            var settings = StubSettings.FromConfiguration(builder.Configuration, builder.Environment.EnvironmentName);
            builder.Services.AddSingleton(settings);
            builder.Services.AddSingleton<StubStore>();
            builder.Services.AddSingleton(FileCatalog.Load());

            var app = builder.Build();
            app.MapAuthEndpoints();
            app.MapFileEndpoints();
            app.MapSupportEndpoints();
            app.MapDataEndpoints();
            app.MapStubOnlyEndpoints();
            return app;
        }

        /// <summary>
        /// The path part of a ConstantsComon.Api URL, so that routes and client URLs are defined
        /// once: "http://localhost:5080/api/auth/login" gives "/api/auth/login".
        /// </summary>
        public static string ApiPath(string url)
        {
            return url.Substring(ConstantsComon.HomeApiUrl.Length);
        }
    }
}
