namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Configuration;

/// <summary>
/// CWP API endpoint paths.
/// </summary>
internal static class CwpEndpoints
{
    /// <summary>Account create/suspend/unsuspend/terminate/list.</summary>
    public const string Account = "/v1/account";

    /// <summary>Password change.</summary>
    public const string ChangePassword = "/v1/changepass";

    /// <summary>Account detail/usage.</summary>
    public const string AccountDetail = "/v1/accountdetail";

    /// <summary>Login token for the user panel.</summary>
    public const string UserSession = "/v1/user_session";

    /// <summary>Package catalogue.</summary>
    public const string Packages = "/v1/packages";

    /// <summary>Connection probe.</summary>
    public const string TestConnection = "/v1/testconex";
}
