namespace PelsaRix.Shared.Domain.OriFiles.DTO
{
    /// <summary>
    /// Search filters as the server takes them. Paging starts at page 1, with 50 results per page
    /// by default.
    /// </summary>
    public class OriFileSearchRequest
    {
        public const int DefaultPageSize = 50;
        public const int MaxPageSize = 200;

        public string Query { get; set; }
        public string PartNumber { get; set; }
        public string SoftwareNumber { get; set; }
        public string SwUpgrade { get; set; }
        public string EcuProdNr { get; set; }
        public string EcuProducerSoftware { get; set; }
        public string EcuProducer { get; set; }
        public string EcuBuild { get; set; }
        public string VehicleProducer { get; set; }
        public string CarBrand { get; set; }
        public string CarModels { get; set; }
        public int? CategoryId { get; set; }
        public bool IncludeHidden { get; set; }
        public bool OnlyVagFrfSgo { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = DefaultPageSize;

        /// <summary>
        /// Tidies the request in place: every text filter is trimmed, and a blank one becomes
        /// null; a page below 1 becomes 1; a page size below 1 becomes the default, and one above
        /// MaxPageSize becomes MaxPageSize. CategoryId is left as it is.
        /// </summary>
        public void Normalize()
        {
            Query = Tidy(Query);
            PartNumber = Tidy(PartNumber);
            SoftwareNumber = Tidy(SoftwareNumber);
            SwUpgrade = Tidy(SwUpgrade);
            EcuProdNr = Tidy(EcuProdNr);
            EcuProducerSoftware = Tidy(EcuProducerSoftware);
            EcuProducer = Tidy(EcuProducer);
            EcuBuild = Tidy(EcuBuild);
            VehicleProducer = Tidy(VehicleProducer);
            CarBrand = Tidy(CarBrand);
            CarModels = Tidy(CarModels);

            if (Page < 1)
            {
                Page = 1;
            }

            if (PageSize < 1)
            {
                PageSize = DefaultPageSize;
            }
            else if (PageSize > MaxPageSize)
            {
                PageSize = MaxPageSize;
            }
        }

        private static string Tidy(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
