namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// One movement on the client's credit balance.
    /// </summary>
    public class CreditTransactionViewModel
    {
    }
}
