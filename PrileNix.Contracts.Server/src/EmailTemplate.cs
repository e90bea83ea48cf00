namespace PrileNix.Contracts.Server;

/// <summary>
/// One email's address, subject, and body, and the file name of the PDF it attaches.
/// </summary>
/// <param name="To">The recipient's email address; <c>null</c> when it is not known.</param>
/// <param name="Subject">The email's subject line.</param>
/// <param name="Body">The HTML body.</param>
/// <param name="FileName">The attached PDF's file name.</param>
/// <param name="CustomerId">The customer behind the email; <c>null</c> when there is none.</param>
public sealed record EmailTemplate(string? To, string Subject, string Body, string FileName, Guid? CustomerId);

/// <summary>Builds the e-mail that sends a printed document (registered with AddEmailTemplate).</summary>
public interface IEmailTemplateProvider
{
    /// <summary>The e-mail for the record; null when there is no such record.</summary>
    Task<EmailTemplate?> GetAsync(Guid recordId, CancellationToken cancellationToken);
}
