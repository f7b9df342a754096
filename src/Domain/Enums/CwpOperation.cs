namespace Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;

/// <summary>A hosting operation the panel can ask CWP for.</summary>
public enum CwpOperation
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no operation.
    /// </summary>
    Suspend = 1,

    Unsuspend = 2,

    Terminate = 3,

    ChangePackage = 4,

    ChangePassword = 5,
}
