namespace PrileNix.Ksef.Contracts;

/// <summary> How far a submission got. </summary>
public enum KsefSubmissionStatus
{
    /// <summary> Waiting for the session to be flushed. </summary>
    Pending,

    /// <summary> The Ministry confirmed the invoice entered the system. </summary>
    Accepted,

    /// <summary> The Ministry rejected the invoice. </summary>
    Rejected,

    /// <summary> Rejected for a system or transport reason. </summary>
    Failed,

    /// <summary> Deliberately taken out of automatic sending. </summary>
    Excluded,

    /// <summary> Belongs to a tax period the user marked as already accounted for. </summary>
    Archive,

    /// <summary> Sending failed at a technical level and keeps failing on its own. </summary>
    TotalFailure,

    /// <summary> An attempt is under way: set before the gateway call. </summary>
    Sending,

    /// <summary> The sales document was cancelled. </summary>
    Cancelled
}

/// <summary> How a purchase invoice was registered. </summary>
public enum KsefPurchaseKind
{
    /// <summary> Services, utilities, fees. </summary>
    Cost,

    /// <summary> Goods for resale. </summary>
    Goods
}

/// <summary> Where a received purchase stands. </summary>
public enum KsefPurchaseStatus
{
    /// <summary> Fetched but not yet registered. </summary>
    New,

    /// <summary> Registered as a purchase invoice or sales item delivery. </summary>
    Registered,

    /// <summary> The user said it is not ours to register. </summary>
    Rejected
}

/// <summary> How sending works when KSeF cannot be reached. </summary>
public enum KsefOfflineMode
{
    /// <summary> Never falls back to an offline session. </summary>
    None,

    /// <summary> An offline session may run for up to 24 hours. </summary>
    Offline24,

    /// <summary> KSeF is down and invoices are heading for the queue. </summary>
    Unavailability,

    /// <summary> KSeF reported a failure. </summary>
    Failure,

    /// <summary> The Ministry is unable to serve taxpayers at all. </summary>
    TotalFailure,

    /// <summary> Issued offline while KSeF reported the retrospective mode (forced through <c>test_lighthouse</c>). </summary>
    Retrospectively,

    /// <summary> A frozen document handed over for later sending. </summary>
    Later
}

/// <summary> How KSeF itself reported, rather than what the client is told. </summary>
public enum KsefAvailability
{
    /// <summary> KSeF could not be asked. </summary>
    Unknown,

    /// <summary> KSeF is reachable and the last submission succeeded. </summary>
    Available,

    /// <summary> Planned maintenance is in progress. </summary>
    Maintenance,

    /// <summary> KSeF is experiencing a failure. </summary>
    Failure,

    /// <summary> KSeF is unable to serve taxpayers at all. </summary>
    TotalFailure,

    /// <summary> Retrospective mode, forced through the <c>test_lighthouse</c> setting. </summary>
    Retrospectively
}
