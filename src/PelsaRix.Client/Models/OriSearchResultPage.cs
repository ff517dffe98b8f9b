using System.Collections.Generic;

namespace PelsaRix.Client.Models
{
    /// <summary>
    /// One page of search results flattened to one row per file; the paging values are the
    /// server's, which count groups.
    /// </summary>
    public class OriSearchResultPage
    {
        public List<OriSearchResultItem> Items { get; set; } = new List<OriSearchResultItem>();
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
    }
}
