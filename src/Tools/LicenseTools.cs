/*
 * Exposes licence status and key installation as two MCP tools built on ProductLicense, and keeps
 * their tool names in public constants. Both tools force a fresh licence check before describing
 * the state. A successful install also calls Invalidate on LicenseGate before that check.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Obrenix.Licensing;

namespace UnrealMcp.Server.Tools;

[McpServerToolType]
public static class LicenseTools
{
    /// <summary>
    /// These constants serve as the Name values in the attributes below, so each tool name is
    /// written in one place.
    /// </summary>
    public const string StatusTool = "license_status";
    public const string InstallTool = "license_install";

    /// <summary>Show the licence state: licensed / free trial / ended, Machine ID, purchase link.</summary>
    [McpServerTool(Name = StatusTool, Title = "Licence", ReadOnly = true, OpenWorld = false),
     Description("Show the Unreal bridge's licence: licensed, free trial (days left) or ended, this PC's " +
                 "Machine ID and the link to buy a licence. Works after the trial ends.")]
    public static string Status(ProductLicense license) => LicenseCli.Describe(license.Check(forceRefresh: true));

    /// <summary>Install a licence key (OBRENIX1-... text) so the bridge works after the trial ends.</summary>
    [McpServerTool(Name = InstallTool, Title = "Install a licence key", Destructive = false, OpenWorld = false),
     Description("Install an Unreal bridge licence key (text starting OBRENIX1-, as e-mailed after purchase; " +
                 "surrounding text is ignored). Works after the trial ends.")]
    public static string Install(ProductLicense license, LicenseGate gate,
        [Description("The licence key, or the text of the e-mail containing it.")] string key)
    {
        var r = license.Install(key);
        // A failed install throws McpException carrying the install message. In that case the gate
        // is not invalidated and no status is described.
        if (!r.Ok)
        {
            throw new McpException(r.Message);
        }

        // Runs only after a successful install, and before the refreshed check whose description
        // is appended to the install message.
        gate.Invalidate();
        return r.Message + "\n\n" + LicenseCli.Describe(license.Check(forceRefresh: true));
    }
}
