// Stands in for the host program's SDK: what the host hands a provisioning plug-in for each job.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The host's service; <paramref name="ProvisioningRef"/> is the account name kept after a create.</summary>
public sealed record PanelService(string ServiceId, string? ProvisioningRef);

public sealed record PanelClient(string? Email);

public sealed record PanelPackage(string Name);

public sealed record PanelCreateAccountContext(
    PanelServerConnection Server,
    PanelService Service,
    PanelClient Client,
    PanelPackage Package,
    PanelAccountLevel Level,
    string DomainName,
    string Username,
    string Password);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword);

public sealed record PanelSsoContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelListPackagesContext(PanelServerConnection Server);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, PanelAccountLevel Level, string? Cursor);
