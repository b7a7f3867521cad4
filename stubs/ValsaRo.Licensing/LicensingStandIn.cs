// Stand-in for the ValsaRo.Licensing client (its licence server can't be had here). It makes no
// network call: activation is always refused and the licence always reports not activated. The
// local state lives in a small file at the path DefaultPathFor gives.
namespace ValsaRo.Licensing
{
    public sealed class LicenseOptions
    {
        public string ApiBaseUrl { get; init; } = "";
        public string ClientApiKey { get; init; } = "";
        public string PublicKeyPem { get; init; } = "";
    }

    public sealed class LicenseStatus
    {
        public bool IsActivated { get; init; }
        public string Message { get; init; } = "";
    }

    public sealed class ActivationResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
    }

    public static class LicenseManager
    {
        internal static LicenseOptions? Options { get; private set; }

        public static void Configure(LicenseOptions options) => Options = options;

        public static string DefaultPathFor(string productSlug) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValsaRo", productSlug, "license.json");

        public static License LoadOrCreate(string path, string productSlug)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path)) File.WriteAllText(path, "{\"product\":\"" + productSlug + "\",\"activated\":false}");
            return new License(path);
        }
    }

    public sealed class License
    {
        private const string Refused = "The licence server can't be reached; activation is not available.";
        private readonly string _path;

        internal License(string path) => _path = path;

        public bool IsActivated => false;
        public string LastError { get; private set; } = "";

        public Task<LicenseStatus> CheckAsync()
        {
            LastError = Refused;
            return Task.FromResult(new LicenseStatus { IsActivated = false, Message = Refused });
        }

        public Task<ActivationResult> ActivateAsync(string serial)
        {
            LastError = Refused;
            return Task.FromResult(new ActivationResult { Success = false, Message = Refused });
        }

        public Task<bool> PingAsync() => Task.FromResult(false);

        public Task DeactivateLocalStateAsync()
        {
            if (File.Exists(_path)) File.Delete(_path);
            return Task.CompletedTask;
        }

        public Task<bool> DeactivateAsync()
        {
            LastError = Refused;
            return Task.FromResult(false);
        }
    }
}
