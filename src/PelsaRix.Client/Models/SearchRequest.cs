/*
 * Holds immutable search parameters: the query text, whether matching is case sensitive, and an
 * optional file extension filter.
 */
namespace PelsaRix.Client.Models
{
    public class SearchRequest
    {
        public string Query { get; }

        public bool IsCaseSensitive { get; }

        public string? ExtensionFilter { get; }

        public SearchRequest(string query, bool isCaseSensitive, string? extensionFilter)
        {
            Query = query;
            IsCaseSensitive = isCaseSensitive;
            ExtensionFilter = extensionFilter;
        }
    }

}
