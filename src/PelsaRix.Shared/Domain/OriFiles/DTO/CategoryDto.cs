namespace PelsaRix.Shared.Domain.OriFiles.DTO
{
    /// <summary>
    /// A file category (GET /api/categories), looked up by name, e.g. ConstantsComon.CategoryNames.Ecu.
    /// </summary>
    public class CategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
