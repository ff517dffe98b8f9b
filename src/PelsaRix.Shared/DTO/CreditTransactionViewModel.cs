using System;

namespace PelsaRix.Shared.DTO
{
    /// <summary>
    /// One movement on the client's credit balance.
    /// </summary>
    public class CreditTransactionViewModel
    {
        public DateTime CreatedAt { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public decimal BalanceAfter { get; set; }
    }
}
