// Stands in for the host program's SDK: the enums its plug-in contract speaks in.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PanelAccountLevel
{
    User,
    Reseller,
}

public enum PanelRefusalReason
{
    RejectedByPanel,
    CredentialsRejected,
}

public enum PanelConnectionOutcome
{
    NotConfigured,
    Unreachable,
    AuthenticationFailed,
}

public enum PanelAccountStatus
{
    Active,
    Suspended,
}

public enum PluginHttpFault
{
    Status,
    Request,
    Stream,
    Timeout,
}
