namespace PelsaRix.Shared.Models
{
    /// <summary>
    /// Outcome of a call: whether it succeeded and the text to show.
    /// </summary>
    public class Message
    {
        public bool Bool { get; set; }
        public string MessageStr { get; set; }
    }
}
