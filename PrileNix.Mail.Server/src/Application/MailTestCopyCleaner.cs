using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// Hesap parolası test kopyalarının sırrı taşımaması için tek toplu güncellemeyle siler.
/// </summary>
internal sealed class MailTestCopyCleaner(MailDbContext db) : ITestCopyCleaner
{
    /// <summary>
    /// A single UPDATE clears every account row without loading it; entities already tracked by
    /// this context keep their old values.
    /// </summary>
    public Task CleanAsync(CancellationToken cancellationToken)
        => db.Accounts.ExecuteUpdateAsync(s => s
            .SetProperty(a => a.ProtectedUserName, (string?)null)
            .SetProperty(a => a.ProtectedPassword, (string?)null)
            .SetProperty(a => a.LastError, (string?)null), cancellationToken);
}
