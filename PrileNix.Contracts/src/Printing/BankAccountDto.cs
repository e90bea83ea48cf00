/*
 * Holds bank account data: BankAccountDto is the immutable read shape with an Id, and
 * SaveBankAccountRequest is the mutable save body without one.
 */
using System;

namespace PrileNix.Contracts.Printing
{
    public sealed record BankAccountDto(
        Guid Id,
        string Name,
        string Number,
        string? BankName,
        string? Swift,
        string Currency,
        bool IsDefault,
        int Order);

    public sealed class SaveBankAccountRequest
    {
        public string Name { get; set; } = "";
        public string Number { get; set; } = "";
        public string? BankName { get; set; }
        public string? Swift { get; set; }
        /// <summary>
        /// An omitted Currency becomes PLN, and an omitted Name or Number becomes an empty string
        /// rather than null.
        /// </summary>
        public string Currency { get; set; } = "PLN";
        public bool IsDefault { get; set; }
        public int Order { get; set; }
    }
}
