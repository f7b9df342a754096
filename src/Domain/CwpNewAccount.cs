namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>The account CWP is asked to create for a service.</summary>
public sealed record CwpNewAccount(
    string Domain,
    string Username,
    string Password,
    string Package,
    string Email,
    int InodeLimit,
    int ProcessLimit,
    int OpenFileLimit,
    string ServerIp,
    bool AutoSsl,
    bool Backup)
{
    /// <summary>Keeps the plaintext password out of any log line built with <see cref="object.ToString"/>.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Every member except Password is written as declared, so a member added to the record
        // must be added here too or it drops out of logs.
        builder
            .Append("Domain = ").Append(Domain)
            .Append(", Username = ").Append(Username)
            .Append(", Password = ").Append("***")
            .Append(", Package = ").Append(Package)
            .Append(", Email = ").Append(Email)
            .Append(", InodeLimit = ").Append(InodeLimit)
            .Append(", ProcessLimit = ").Append(ProcessLimit)
            .Append(", OpenFileLimit = ").Append(OpenFileLimit)
            .Append(", ServerIp = ").Append(ServerIp)
            .Append(", AutoSsl = ").Append(AutoSsl)
            .Append(", Backup = ").Append(Backup);
        // True tells the record's ToString that members were written.
        return true;
    }
}
