namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// The signed-in client's credit balance.
    /// </summary>
    public class ClientBalanceViewModel
    {
        public decimal Balance { get; set; }
        public string Currency { get; set; }
    }
}
