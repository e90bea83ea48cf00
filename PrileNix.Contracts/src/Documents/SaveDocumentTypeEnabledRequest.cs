namespace PrileNix.Contracts.Documents;

//
// ------------------------------
// Turning a document class off is irreversible, so the switch carries its own
// request.
// ------------------------------
//
public sealed record SaveDocumentTypeEnabledRequest(bool Enabled);
