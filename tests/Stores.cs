using System.Security.Cryptography.X509Certificates;

namespace Tests;

/// <summary>
/// Adds certificates to the current user's stores (CurrentUser\Root for a root, CurrentUser\My for a
/// signing certificate with its key) and removes what it added when disposed.
/// </summary>
public sealed class Stores : IDisposable
{
    private readonly List<(StoreName Name, X509Certificate2 Cert)> added = new();

    public Stores Add(StoreName name, X509Certificate2 cert)
    {
        using var store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        added.Add((name, cert));
        return this;
    }

    public void Dispose()
    {
        foreach (var (name, cert) in added)
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
        }
        added.Clear();
    }
}
