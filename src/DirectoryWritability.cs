/*
 * Decides whether a directory lets ordinary users create files or append data there. ReadRules
 * turns the directory's ACL, including inherited entries, into flat DirAccessRule records on
 * Windows, and IsWritable scans them. A rule counts only if it grants CreateFiles or AppendData to
 * one of four well-known group SIDs or to the given owner SID.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObbeTra.Service;

public readonly record struct DirAccessRule(bool Allow, string Sid, bool GrantsWrite);

public static class DirectoryWritability
{
    public const string Users = "S-1-5-32-545";
    public const string AuthenticatedUsers = "S-1-5-11";
    public const string Everyone = "S-1-1-0";
    public const string Interactive = "S-1-5-4";

    private static readonly IReadOnlySet<string> StandardPrincipals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Users,
        AuthenticatedUsers,
        Everyone,
        Interactive,
    };

    /// <summary>
    /// Any matching deny returns false at once, even after an earlier matching allow; otherwise at
    /// least one matching allow is needed. Allow-write for Users then deny-write for Everyone gives
    /// false, and an empty rule list gives false.
    /// </summary>
    public static bool IsWritable(IEnumerable<DirAccessRule> rules, string ownerSid)
    {
        var writable = false;
        foreach (var rule in rules)
        {
            if (!rule.GrantsWrite || !AppliesToStandardUser(rule.Sid, ownerSid))
            {
                continue;
            }
            if (!rule.Allow)
            {
                return false;
            }
            writable = true;
        }
        return writable;
    }

    /// <summary>
    /// An empty or null ownerSid leaves only the fixed group SIDs able to match.
    /// </summary>
    private static bool AppliesToStandardUser(string sid, string ownerSid) =>
        StandardPrincipals.Contains(sid)
        || (!string.IsNullOrEmpty(ownerSid) && string.Equals(sid, ownerSid, StringComparison.OrdinalIgnoreCase));

    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<DirAccessRule>? ReadRules(string directory)
    {
        try
        {
            var acl = new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Access);
            // Explicit and inherited rules are both read, as SecurityIdentifier, so the cast in
            // the loop below holds.
            var raw = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var rules = new List<DirAccessRule>(raw.Count);
            foreach (FileSystemAccessRule rule in raw)
            {
                rules.Add(new DirAccessRule(
                    Allow: rule.AccessControlType == AccessControlType.Allow,
                    Sid: ((SecurityIdentifier)rule.IdentityReference).Value,
                    GrantsWrite: (rule.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.AppendData)) != 0));
            }
            return rules;
        }
        catch
        {
            // Any failure returns null rather than an empty list, so callers can tell an
            // unreadable ACL from one with no rules.
            return null;
        }
    }
}
