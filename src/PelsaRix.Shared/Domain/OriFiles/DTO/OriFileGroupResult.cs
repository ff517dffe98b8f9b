using System.Collections.Generic;

namespace PelsaRix.Shared.Domain.OriFiles.DTO
{
    /// <summary>
    /// The files that share one part number and software number, with the part data.
    /// </summary>
    public class OriFileGroupResult
    {
        public string PartNumber { get; set; }
        public string SoftwareNumber { get; set; }
        public string SwUpgrade { get; set; }
        public string Brand { get; set; }
        public string EcuProducer { get; set; }
        public string EcuBuild { get; set; }
        public string VehicleProducer { get; set; }
        public List<OriFileSummary> Files { get; set; }
    }
}
