using PrileNix.Contracts.Api;

namespace PrileNix.Client.Pages;

public static class InstallationMailExtensions
{
    extension(InstallationMailDto mail)
    {
        /// <summary>As the server counts it: a host and a sender address are set.</summary>
        public bool Configured => !string.IsNullOrWhiteSpace(mail.Host) && !string.IsNullOrWhiteSpace(mail.From);
    }
}
