using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelsaRix.StubApi
{
    public class CatalogCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class CatalogTool
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>One file of catalog.json. FileType and AccessLevel are enum names.</summary>
    public class CatalogFile
    {
        public int Id { get; set; }
        public string Category { get; set; }
        public string OriginalFileName { get; set; }
        public string FileExtension { get; set; }
        public string PartNumber { get; set; }
        public string SoftwareNumber { get; set; }
        public string SwUpgrade { get; set; }
        public string Brand { get; set; }
        public string CarModels { get; set; }
        public string CompatibleBrands { get; set; }
        public string EcuProducer { get; set; }
        public string EcuBuild { get; set; }
        public string EcuProdNr { get; set; }
        public string EcuProducerSoftware { get; set; }
        public string VehicleProducer { get; set; }
        public string FileType { get; set; }
        public string AccessLevel { get; set; }
        public DateTime UploadDate { get; set; }
        public bool Hidden { get; set; }
        public int Size { get; set; }

        public string FullName => OriginalFileName + FileExtension;
    }

    /// <summary>
    /// The ORI file catalogue (and the tool list) read from catalog.json beside the program. The files' contents are
    /// not stored: each is generated from its name, so the same entry always gives the same bytes.
    /// </summary>
    public class FileCatalog
    {
        private class CatalogDocument
        {
            public List<CatalogCategory> Categories { get; set; }
            public List<CatalogTool> Tools { get; set; }
            public List<CatalogFile> Files { get; set; }
        }

        public FileCatalog(string path)
        {
            var document = JsonSerializer.Deserialize<CatalogDocument>(
                File.ReadAllText(path),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            Categories = document?.Categories ?? new List<CatalogCategory>();
            Tools = document?.Tools ?? new List<CatalogTool>();
            Files = document?.Files ?? new List<CatalogFile>();
        }

        public IReadOnlyList<CatalogCategory> Categories { get; }

        public IReadOnlyList<CatalogTool> Tools { get; }

        public IReadOnlyList<CatalogFile> Files { get; }

        public static FileCatalog Load()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "catalog.json");
            if (!File.Exists(path))
            {
                path = Path.Combine(Directory.GetCurrentDirectory(), "catalog.json");
            }
            return new FileCatalog(path);
        }

        public CatalogCategory FindCategory(string name)
        {
            return Categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Size bytes made of SHA-256 blocks of "name:blockIndex".</summary>
        public static byte[] GenerateContent(CatalogFile file)
        {
            var content = new byte[file.Size];
            var block = 0;
            for (var offset = 0; offset < content.Length; offset += 32, block++)
            {
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(file.FullName + ":" + block));
                Array.Copy(hash, 0, content, offset, Math.Min(32, content.Length - offset));
            }
            return content;
        }

        /// <summary>A zip holding the file as its single entry.</summary>
        public static byte[] BuildZip(CatalogFile file)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    var entry = archive.CreateEntry(file.FullName, CompressionLevel.Fastest);
                    entry.LastWriteTime = new DateTimeOffset(DateTime.SpecifyKind(file.UploadDate, DateTimeKind.Utc));
                    using (var stream = entry.Open())
                    {
                        var content = GenerateContent(file);
                        stream.Write(content, 0, content.Length);
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
