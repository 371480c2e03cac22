using Obrenix.Licensing;

namespace UnrealMcp.Server
{
    /// <summary>With no arguments prints the licence status; otherwise installs the key given inline or in a file. Exit codes:
    /// 0 licensed or key installed, 1 key not installed, 2 not licensed.</summary>
    public static class LicenseCli
    {
        /// <summary>
        /// Returns the process exit code described on the class; argument parsing is left to the
        /// caller, which passes every argument after the mode switch.
        /// </summary>
        public static int Run(string[] args, ProductLicense license)
        {
            if (args.Length == 0)
            {
                // The argument passed to Check is fixed at true for the status printout.
                ProductLicenseStatus status = license.Check(true);
                System.Console.WriteLine(Describe(status));
                return status.Allowed ? 0 : 2;
            }
            // Inline key, or a path to a file that contains one.
            string arg = string.Join(" ", args);
            // A key split by the shell is rejoined with single spaces; if that text names an
            // existing file, the file's contents are installed instead.
            if (System.IO.File.Exists(arg)) arg = System.IO.File.ReadAllText(arg);
            KeyInstallResult result = license.Install(arg);
            System.Console.WriteLine(result.Message);
            return result.Ok ? 0 : 1;
        }

        /// <summary>
        /// Builds a multi-line summary joined with "\n", so it prints the same on every platform.
        /// </summary>
        public static string Describe(ProductLicenseStatus s)
        {
            var lines = new System.Collections.Generic.List<string> { s.Message, "State: " + s.State, "Machine ID: " + s.MachineId };
            if (s.Commercial) lines.Add("Commercial PC (joined to " + s.DomainName + "): needs a commercial licence after the trial.");
            // Point at the purchase page unless licensed with at least a month left.
            if (s.State != ProductLicenseState.Licensed || (s.KeyDaysLeft.HasValue && s.KeyDaysLeft.Value < 31))
                lines.Add("Buy or renew: " + s.BuyUrl);
            lines.Add("The MCZ MCP Manager (Start menu) shows every MCZ MCP server's licence and installs keys.");
            return string.Join("\n", lines);
        }
    }
}
