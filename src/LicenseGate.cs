using Obrenix.Licensing;

namespace UnrealMcp.Server;

/// <summary>
/// The licence decision the call filter asks for every tool but the licence tools. It is cached for a
/// few minutes so a tool call does not read the licence each time; installing a key drops it.
/// </summary>
public sealed class LicenseGate(ProductLicense license)
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);
    private readonly object _lock = new();
    private (DateTime At, bool Allowed, string Message)? _cached;

    public bool IsAllowed(out string message)
    {
        lock (_lock)
        {
            if (_cached is not { } c || DateTime.UtcNow - c.At > CacheFor)
            {
                ProductLicenseStatus s = license.Check(forceRefresh: false);
                c = (DateTime.UtcNow, s.Allowed, s.Allowed ? "" :
                    $"{s.Message} (licence state: {s.State}). Buy a licence at {s.BuyUrl}. " +
                    "license_status and license_install still work.");
                _cached = c;
            }
            message = c.Message;
            return c.Allowed;
        }
    }

    public void Invalidate()
    {
        lock (_lock) _cached = null;
    }
}
