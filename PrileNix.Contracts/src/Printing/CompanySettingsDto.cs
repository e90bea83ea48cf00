namespace PrileNix.Contracts.Printing
{
    /// <summary>
    /// Dane firmy używane przy wydrukach.
    /// </summary>
    public sealed class CompanySettingsDto
    {
        /// <summary>
        /// Name starts as an empty string, so it is never null; every other contact field below is
        /// nullable and may stay unset.
        /// </summary>
        public string Name { get; set; } = "";
        public string? Street { get; set; }
        public string? PostalCode { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
        public string? TaxId { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }

        /// <summary>Stopka dokumentu.</summary>
        public string? DocumentFooter { get; set; }

        /// <summary>
        /// Czy firma ma zapisane logo.
        /// </summary>
        public bool HasLogo { get; set; }
    }
}
