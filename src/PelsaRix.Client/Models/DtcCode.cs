/*
 * Pairs a diagnostic trouble code with its description.
 */
namespace PelsaRix.Client.Models
{
    public class DtcCode
    {
        public string? Code { get; set; }

        public string? Description { get; set; }
    }
}  
