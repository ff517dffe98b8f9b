/*
 * Pairs a document title with the path of its rich text file.
 */
namespace PelsaRix.Client.Models
{
    public class DocumentModel
    {
        public string? Title { get; set; }

        public string? RichTextPathFile { get; set; }
    }
}
