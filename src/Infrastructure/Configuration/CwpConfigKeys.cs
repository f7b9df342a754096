/*
 * Holds the string keys under which a CWP server's settings are read from the config schema, so
 * each value must match the schema exactly.
 */
namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Configuration;

/// <summary>
/// Config-schema keys of the CWP server type.
/// </summary>
public static class CwpConfigKeys
{
    public const string UserPanelPort = "user_panel_port";

    public const string ProcessLimit = "process_limit";

    public const string OpenFileLimit = "open_file_limit";

    public const string InodeLimit = "inode_limit";

    public const string AutoSslOnCreate = "autossl_on_create";

    public const string BackupOnCreate = "backup_on_create";
}
