/*
 * Wraps one lazily created license object from the licensing library. The first member access
 * configures the library once with the server URL, client key and public key, then loads or
 * creates the license stored at the product's default path. Every property and method forwards to
 * that object. StateChanged fires only when a caller invokes NotifyStateChanged; nothing here
 * raises it on its own.
 */
using System;
using System.Threading.Tasks;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>
    /// Single place to talk to the licensing library.
    /// </summary>
    public static class VuLicense
    {
        /// <summary>Product slug registered with the licensing server.</summary>
        public const string ProductSlug = "vu-gostream-controller";

        const string ApiBaseUrl = "https://app.vendor.example/api/v1";
        const string ClientApiKey = "YOUR_CLIENT_API_KEY";

        const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxHm/pDnUyl+8tzG46To3
h0QxVIDNNEP4i+SCmw2GNZxaGUNuDK35F5azTqSpnVIr8e2RAmmiw12kNie5IUFV
i4dikwXlvBW9baiy3Z6VIoKh3XlhaJeozHDbEl5YU8Kif5dnF3qGUlEmNVQXcsZz
Wg4HLp6+C5LMC/1JHXhk58R2ehGz7MRJ3NAKs7ztrwSHtXuqwAbv25pFKiU35a9K
Sb2NaZhyl1cwleFfoN7/NnrLE0g8jQgF4kEauYJ3TiJ9tkAlrCYa86PEtyYk/D3A
RiRLmvjM49xadcALs5xOutTrmOVWWbNEWPgOGegdHEywnRAQY4SfhRvun83SRJMn
awIDAQAB
-----END PUBLIC KEY-----";

        static readonly object _lock = new object();
        static bool _configured;
        static License _license;

        public static event Action StateChanged;

        /// <summary>
        /// Double-checked locking makes Configure run once even when the first calls arrive
        /// together; the outer check skips the lock once setup is done.
        /// </summary>
        static License Instance()
        {
            if (!_configured)
            {
                lock (_lock)
                {
                    if (!_configured)
                    {
                        LicenseManager.Configure(new LicenseOptions
                        {
                            ApiBaseUrl      = ApiBaseUrl,
                            ClientApiKey    = ClientApiKey,
                            PublicKeyPem    = PublicKeyPem,
                        });
                        // Set only after Configure returns, so if Configure throws, the next call
                        // tries again.
                        _configured = true;
                    }
                }
            }

            // Loaded on first use and cached, so later calls return the same object, which is
            // always created after configuration.
            return _license ??= LicenseManager.LoadOrCreate(
                LicenseManager.DefaultPathFor(ProductSlug),
                ProductSlug);
        }

        public static bool IsActivated => Instance().IsActivated;

        /// <summary>Revalidate and return the outcome.</summary>
        public static Task<LicenseStatus> CheckAsync() => Instance().CheckAsync();

        /// <summary>Exchange a serial code for an activation.</summary>
        public static Task<ActivationResult> ActivateAsync(string serial) =>
            Instance().ActivateAsync(serial);

        /// <summary>
        /// Calling this forces configuration and loading, then pings; the bool from PingAsync is
        /// passed through unchanged.
        /// </summary>
        public static Task<bool> WarmUpAsync() => Instance().PingAsync();

        /// <summary>Last validation/activation message.</summary>
        public static string LastError => Instance().LastError;

        public static Task DeactivateLocalAsync() => Instance().DeactivateLocalStateAsync();

        public static Task<bool> DeactivateAsync() => Instance().DeactivateAsync();

        /// <summary>Push a state change to subscribers.</summary>
        public static void NotifyStateChanged() => StateChanged?.Invoke();
    }
}
