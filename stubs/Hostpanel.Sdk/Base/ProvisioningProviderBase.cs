// Stands in for the host program's SDK: the base class the host's provisioning plug-ins derive from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class ProvisioningProviderBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
    }

    /// <summary>The setting <c>&lt;pluginId&gt;:&lt;key&gt;</c>, or an empty string when it is unset.</summary>
    protected string GetConfig(string key) => _configuration[$"{_pluginId}:{key}"] ?? string.Empty;
}
