using System;

namespace PelsaRix.Client.Shared.Models
{
    /// <summary>
    /// Outcome of an API call: whether it succeeded, the response text (or the error text), and
    /// the exception behind a failure.
    /// </summary>
    public class ApiResponse
    {
        public bool ApiResultSuccess { get; set; }
        public string ApiResultStr { get; set; }
        public Exception OriginalException { get; set; }
    }
}
