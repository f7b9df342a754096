// Stands in for the host program's SDK: the failure its HTTP helper throws.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Exceptions;

public sealed class PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public PluginHttpFault Fault { get; } = fault;
}
