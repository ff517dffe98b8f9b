using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelsaRix.Client.Helper;

namespace PelsaRix.Shared.Services
{
    /// <summary>
    /// The vehicle cascade (brand, model, ECU maker, ECU model) read from vehicles-list.json in the
    /// data folder, where the seed data and the data sync put it. Lookups ignore case; a name that
    /// is not in the list gives an empty list.
    /// </summary>
    public class VehicleDataService
    {
        private readonly List<BrandEntry> _brands;

        /// <param name="dataFilePath">The list to read; null reads the one in the data folder.</param>
        public VehicleDataService(string dataFilePath = null)
        {
            var path = dataFilePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pelsarix",
                "vehicles-list.json");
            try
            {
                _brands = File.Exists(path)
                    ? JsonConvert.DeserializeObject<VehicleList>(File.ReadAllText(path))?.Brands
                    : null;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("VehicleDataService.Load", ex);
            }
            _brands = _brands ?? new List<BrandEntry>();
        }

        public List<string> GetBrands()
        {
            return _brands.Select(b => b.Name).ToList();
        }

        public List<string> GetModelsForBrand(string brand)
        {
            return Find(_brands, brand)?.Models.Select(m => m.Name).ToList() ?? new List<string>();
        }

        public List<string> GetEcuMakersForModel(string brand, string model)
        {
            return Find(Find(_brands, brand)?.Models, model)?.EcuMakers.Select(m => m.Name).ToList() ?? new List<string>();
        }

        public List<string> GetEcuModelsForMaker(string brand, string model, string ecuMaker)
        {
            return Find(Find(Find(_brands, brand)?.Models, model)?.EcuMakers, ecuMaker)?.EcuModels.ToList() ?? new List<string>();
        }

        private static T Find<T>(List<T> entries, string name) where T : NamedEntry
        {
            return entries?.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private class VehicleList
        {
            public List<BrandEntry> Brands { get; set; }
        }

        private abstract class NamedEntry
        {
            public string Name { get; set; }
        }

        private class BrandEntry : NamedEntry
        {
            public List<ModelEntry> Models { get; set; } = new List<ModelEntry>();
        }

        private class ModelEntry : NamedEntry
        {
            public List<EcuMakerEntry> EcuMakers { get; set; } = new List<EcuMakerEntry>();
        }

        private class EcuMakerEntry : NamedEntry
        {
            public List<string> EcuModels { get; set; } = new List<string>();
        }
    }
}
