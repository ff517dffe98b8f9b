using System.Collections.Generic;

namespace PelsaRix.Shared.Domain.OriFiles.DTO
{
    /// <summary>
    /// One page of grouped search results; the paging counts groups.
    /// </summary>
    public class OriFileSearchResult
    {
        public List<OriFileGroupResult> Items { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
    }
}
