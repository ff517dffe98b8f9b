using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelsaRix.Shared.Constants;
using PelsaRix.Shared.Domain.OriFiles.DTO;

namespace PelsaRix.StubApi
{
    /// <summary>
    /// The ORI file repository: categories, search and zipped downloads from catalog.json.
    /// </summary>
    public static class FileEndpoints
    {
        public static void MapFileEndpoints(this IEndpointRouteBuilder app)
        {
            app.MapGet("/api/categories", (FileCatalog catalog) => Results.Json(catalog.Categories.Select(Contracts.Category).ToList()));
            app.MapPost(Program.ApiPath(ConstantsComon.Api.OriFilesSearchUrl), Search).RequireBearer();
            app.MapGet(Program.ApiPath(ConstantsComon.Api.OriFilesDownloadUrl) + "/{id:int}", Download).RequireBearer();
        }

        private static IResult Search(OriFileSearchRequest request, FileCatalog catalog)
        {
            request ??= new OriFileSearchRequest();
            request.Normalize();
            var page = request.Page;
            var pageSize = request.PageSize;

            // Hidden files are never returned, whatever IncludeHidden says: only the back office
            // may list them.
            var files = catalog.Files.Where(f => !f.Hidden);
            if (request.CategoryId.HasValue)
            {
                var category = catalog.Categories.FirstOrDefault(c => c.Id == request.CategoryId.Value);
                files = files.Where(f => category != null && string.Equals(f.Category, category.Name, StringComparison.OrdinalIgnoreCase));
            }
            if (request.OnlyVagFrfSgo)
            {
                files = files.Where(f => string.Equals(f.FileExtension, ".frf", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.FileExtension, ".sgo", StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                var q = request.Query.Trim();
                files = files.Where(f => new[]
                {
                    f.OriginalFileName, f.PartNumber, f.SoftwareNumber, f.SwUpgrade, f.Brand, f.CarModels,
                    f.CompatibleBrands, f.EcuProducer, f.EcuBuild, f.EcuProdNr, f.EcuProducerSoftware, f.VehicleProducer
                }.Any(v => Contains(v, q)));
            }
            files = Filter(files, request.PartNumber, f => f.PartNumber);
            files = Filter(files, request.SoftwareNumber, f => f.SoftwareNumber);
            files = Filter(files, request.SwUpgrade, f => f.SwUpgrade);
            files = Filter(files, request.EcuProdNr, f => f.EcuProdNr);
            files = Filter(files, request.EcuProducerSoftware, f => f.EcuProducerSoftware);
            files = Filter(files, request.EcuProducer, f => f.EcuProducer);
            files = Filter(files, request.EcuBuild, f => f.EcuBuild);
            files = Filter(files, request.VehicleProducer, f => f.VehicleProducer);
            if (!string.IsNullOrWhiteSpace(request.CarBrand))
            {
                var brand = request.CarBrand.Trim();
                files = files.Where(f => string.Equals(f.Brand, brand, StringComparison.OrdinalIgnoreCase)
                    || SplitList(f.CompatibleBrands).Contains(brand, StringComparer.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(request.CarModels))
            {
                // Any one of the requested models (comma separated) is enough.
                var wanted = SplitList(request.CarModels);
                files = files.Where(f => SplitList(f.CarModels).Any(m => wanted.Any(w => Contains(m, w))));
            }

            // One group per part and software number; paging counts groups.
            var groups = files
                .GroupBy(f => (Part: f.PartNumber ?? string.Empty, Software: f.SoftwareNumber ?? string.Empty))
                .OrderBy(g => g.Key.Part, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key.Software, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(f => f.UploadDate).ThenBy(f => f.Id).ToList())
                .ToList();
            var totalCount = groups.Count;
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            var pageGroups = groups.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            return Results.Json(Contracts.SearchResult(pageGroups, page, pageSize, totalCount, totalPages));
        }

        private static IResult Download(int id, HttpContext context, FileCatalog catalog)
        {
            var file = catalog.Files.FirstOrDefault(f => f.Id == id && !f.Hidden);
            if (file == null)
            {
                return Results.Json(new { message = $"File {id} was not found." }, statusCode: StatusCodes.Status404NotFound);
            }

            var user = context.CurrentUser();
            var level = Contracts.AccessLevelOf(file);
            if (!Contracts.PlanAllows(user.Plan, level))
            {
                return Results.Json(new
                {
                    error = "SubscriptionRequired",
                    message = $"This file needs the {level} access level, which your current plan does not include.",
                    requiredAccessLevel = level.ToString()
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Results.File sets Content-Length from the array.
            return Results.File(FileCatalog.BuildZip(file), "application/zip", file.FullName + ".zip");
        }

        private static IEnumerable<CatalogFile> Filter(IEnumerable<CatalogFile> files, string value, Func<CatalogFile, string> field)
        {
            if (string.IsNullOrWhiteSpace(value)) return files;
            var wanted = value.Trim();
            return files.Where(f => Contains(field(f), wanted));
        }

        private static bool Contains(string value, string part)
        {
            return value != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<string> SplitList(string value)
        {
            return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
