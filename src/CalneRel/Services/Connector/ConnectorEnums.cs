/*
 * Status enums for connector acceptance, processing, correction resolution, diagnostics and HTTP
 * request framing. Members take implicit values 0, 1, 2 and so on in declaration order, so
 * inserting or reordering members changes the number of any value cast or stored as int.
 */
namespace CalneRel.Services.Connector;

public enum ConnectorAcceptStatus
{
    Accepted,
    Replay,
    Conflict,
    RejectedValidation
}

public enum ConnectorProcessStatus
{
    Completed,
    PendingOffline,
    NeedsManualReview,
    Rejected,
    Busy,
    NotFound,
    Failed,
    ValidationRejected
}

public enum CorrectionResolutionStatus
{
    Ok,
    Rejected
}

public enum DiagnosticStatus
{
    Ok,
    Warn,
    Fail
}

public enum HttpFraming
{
    Ok,
    ConnectionClosed,
    MalformedRequestLine,
    HeaderTooLarge,
    MissingContentLength,
    InvalidContentLength,
    DuplicateContentLength,
    UnsupportedTransferEncoding,
    BodyTooLarge,
    IncompleteBody
}
