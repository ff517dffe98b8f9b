using System.Collections.Generic;

namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// One page of a list (?page=&amp;pageSize=).
    /// </summary>
    public class PaginatedResponse<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
    }
}
