// Stand-in for the phone's platform services: secure storage, preferences and the file system kept under
// LARDER_HOME, the system browser's Google sign-in (WebAuthenticator), IPlatformApplication and bare handlers.
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Web;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace LarderApp.Host;

static class Platform
{
    /// <summary>Supplies the Essentials statics, whose setters are internal on this target.</summary>
    public static void SetEssentials(string home)
    {
        Directory.CreateDirectory(home);
        Set(typeof(SecureStorage), "SetDefault", new Store(Path.Combine(home, "secure-storage.json")));
        Set(typeof(Preferences), "SetDefault", new PreferenceStore(new Store(Path.Combine(home, "preferences.json"))));
        Set(typeof(FileSystem), "SetCurrent", new Files(home));
        Set(typeof(WebAuthenticator), "SetDefault", new Browser());
    }

    static void Set(Type type, string method, object implementation)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    public sealed class PlatformApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services => services;
        public IApplication Application { get; set; } = null!;
    }

    /// <summary>A handler whose platform element is a plain object; it carries the MauiContext.</summary>
    public sealed class HostHandler : ElementHandler<IElement, object>
    {
        public HostHandler(IMauiContext context, IPropertyMapper? mapper = null)
            : base(mapper ?? new PropertyMapper<IElement, HostHandler>()) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();
    }

    public sealed class HostViewHandler : ViewHandler<IView, object>
    {
        public HostViewHandler(IMauiContext context) : base(new PropertyMapper<IView, HostViewHandler>()) => SetMauiContext(context);

        protected override object CreatePlatformView() => new();
    }

    /// <summary>Key/value pairs kept in one JSON file.</summary>
    sealed class Store(string path) : ISecureStorage
    {
        /// <summary>
        /// Values sit as plain text in the JSON file and are read only once, when the store is
        /// made, unlike MAUI's SecureStorage, which encrypts each value with the platform's key
        /// store.
        /// </summary>
        readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
            : [];

        public string? Get(string key)
        {
            lock (_values) return _values.GetValueOrDefault(key);
        }

        public void Set(string key, string? value)
        {
            lock (_values)
            {
                if (value is null) _values.Remove(key);
                else _values[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(_values));
            }
        }

        public IEnumerable<string> Keys
        {
            get { lock (_values) return [.. _values.Keys]; }
        }

        public Task<string?> GetAsync(string key) => Task.FromResult(Get(key));

        public Task SetAsync(string key, string value)
        {
            Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var had = Get(key) is not null;
            Set(key, null);
            return had;
        }

        public void RemoveAll()
        {
            foreach (var key in Keys) Set(key, null);
        }
    }

    sealed class PreferenceStore(Store store) : IPreferences
    {
        static string Key(string key, string? sharedName) => $"{sharedName}/{key}";

        public bool ContainsKey(string key, string? sharedName = null) => store.Get(Key(key, sharedName)) is not null;

        public void Remove(string key, string? sharedName = null) => store.Set(Key(key, sharedName), null);

        public void Clear(string? sharedName = null)
        {
            foreach (var key in store.Keys.Where(k => k.StartsWith($"{sharedName}/"))) store.Set(key, null);
        }

        public void Set<T>(string key, T value, string? sharedName = null)
            => store.Set(Key(key, sharedName), value is null ? null : JsonSerializer.Serialize(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
            => store.Get(Key(key, sharedName)) is { } json ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
    }

    sealed class Files(string home) : IFileSystem
    {
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(home, "data")).FullName;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(home, "cache")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>
    /// Plays the system browser and Google: reads redirect_uri and state from the authorize URL, calls that
    /// backend callback with the account LARDER_GOOGLE_ACCOUNT as the code, does not follow its redirect, and
    /// returns the app-scheme address it redirects to. No address of Google is called.
    /// </summary>
    sealed class Browser : IWebAuthenticator
    {
        public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options)
            => AuthenticateAsync(options, CancellationToken.None);

        public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken token)
        {
            var query = HttpUtility.ParseQueryString(options.Url!.Query);
            var account = Environment.GetEnvironmentVariable("LARDER_GOOGLE_ACCOUNT") is { Length: > 0 } a ? a : "cook@example.com";
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await http.GetAsync(
                $"{query["redirect_uri"]}?code={Uri.EscapeDataString(account)}&state={Uri.EscapeDataString(query["state"] ?? "")}", token);
            var location = response.Headers.Location;
            // Any answer that is not a redirect to the app's scheme is reported as
            // TaskCanceledException, the same exception MAUI's WebAuthenticator gives when the
            // user closes the sign-in page.
            if (location is null || !location.IsAbsoluteUri || location.Scheme != options.CallbackUrl!.Scheme)
                throw new TaskCanceledException($"The sign-in page answered {(int)response.StatusCode} and was closed.");
            return new WebAuthenticatorResult(location);
        }
    }
}

/// <summary>Counts the HttpClient requests in flight (the phone has settled only when none is).</summary>
sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    static int s_inFlight;
    static IDisposable? s_subscription;

    public static int InFlight => Volatile.Read(ref s_inFlight);

    public static void Start() => s_subscription ??= DiagnosticListener.AllListeners.Subscribe(new HttpWatch());

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
    }

    public void OnNext(KeyValuePair<string, object?> value)
    {
        if (value.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref s_inFlight);
        else if (value.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref s_inFlight);
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
