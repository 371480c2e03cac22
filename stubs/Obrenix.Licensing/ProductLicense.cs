// A small replacement for the maker's licensing library, which can't be had here. It keeps the
// 30-day trial for real (per user, in the local application-data folder) but can never reach the
// licence service: no key is ever accepted, so the Licensed state is never reached.
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrenix.Licensing;

/// <summary>The products this library licenses.</summary>
public static class Products
{
    public const string UnrealMcp = "UnrealMcp";
}

public enum ProductLicenseState { Licensed, Trial, TrialEnded }

public sealed record ProductLicenseStatus(bool Allowed, ProductLicenseState State, string Message, string MachineId,
    bool Commercial, string? DomainName, int? KeyDaysLeft, string BuyUrl);

public sealed record KeyInstallResult(bool Ok, string Message);

public sealed class ProductLicense(string product)
{
    public const int TrialDays = 30;

    private static readonly Regex Key = new(@"OBRENIX1-[A-Za-z0-9+/=_.\-]+", RegexOptions.Compiled);

    /// <summary>The trial's start, written at the first check and read back on every later one.</summary>
    private string TrialFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Obrenix", product + ".trial");

    /// <summary>No licence service is reached, so there is no cached answer to refresh.</summary>
    public ProductLicenseStatus Check(bool forceRefresh)
    {
        int daysLeft = TrialDaysLeft();
        string? domain = OperatingSystem.IsWindows() ? IPGlobalProperties.GetIPGlobalProperties().DomainName : null;
        bool commercial = !string.IsNullOrEmpty(domain);
        string buyUrl = "https://obrenix.software/buy/" + product.ToLowerInvariant();
        return daysLeft > 0
            ? new(true, ProductLicenseState.Trial, $"Free trial: {daysLeft} day(s) left.", MachineId(), commercial, domain, null, buyUrl)
            : new(false, ProductLicenseState.TrialEnded, "The free trial has ended: a licence key is needed.", MachineId(), commercial, domain, null, buyUrl);
    }

    /// <summary>Finds the key in the text (a whole e-mail may be pasted). The licence service can't be reached, so a key is always refused.</summary>
    public KeyInstallResult Install(string text)
    {
        Match key = Key.Match(text ?? "");
        return key.Success
            ? new(false, $"The key {key.Value[..Math.Min(key.Value.Length, 16)]}... could not be checked: the licence service cannot be reached. Nothing was installed.")
            : new(false, "No licence key found: the text must contain the key starting OBRENIX1-.");
    }

    private int TrialDaysLeft()
    {
        string file = TrialFile;
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, DateTime.UtcNow.ToString("O"));
        }
        // A start that can't be read counts as an ended trial, never as a new one.
        if (!DateTime.TryParse(File.ReadAllText(file).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime start))
            return 0;
        double left = TrialDays - (DateTime.UtcNow - start.ToUniversalTime()).TotalDays;
        return left <= 0 ? 0 : Math.Min(TrialDays, (int)Math.Ceiling(left));
    }

    private static string MachineId()
    {
        string source = Environment.MachineName;
        if (File.Exists("/etc/machine-id")) source += File.ReadAllText("/etc/machine-id").Trim();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 2, 2)));
    }
}
