/*
 * Names the action values sent to CWP; Delete is the one used for termination.
 */
namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Enums;

/// <summary>CWP's <c>action</c> query value.</summary>
public enum CwpAction
{
    Add = 1,

    Suspend = 2,

    Unsuspend = 3,

    /// <summary>Terminate.</summary>
    Delete = 4,

    Update = 5,

    List = 6,
}
