using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RelayDesk.Services;

/// <summary>
/// Client of the licence and billing service under AppBrand.ServiceRoot. The plan is never
/// stored: IsPro is true only while the service's last answer for this device says the
/// subscription is active. The device id in the data folder only names this install to the
/// service.
/// </summary>
internal sealed class SubscriptionLicense : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _device;
    private bool _disposed;

    public SubscriptionLicense(string dataFolder)
    {
        _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = AppBrand.ServiceRoot,
            Timeout = TimeSpan.FromSeconds(15)
        };
        var file = Path.Combine(dataFolder, "device.id");
        try
        {
            _device = File.Exists(file) && Guid.TryParse(File.ReadAllText(file), out var id) ? id.ToString("N") : NewDevice(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _device = Guid.NewGuid().ToString("N");
        }
        _ = RefreshAsync();
    }

    public bool IsPro { get; private set; }
    public bool BillingAvailable { get; private set; }
    public bool IsBusy { get; private set; }
    public bool Pending { get; private set; }
    public string? Error { get; private set; }
    public bool CanRefresh => BillingAvailable || Error is not null;
    public bool CanManage => BillingAvailable && IsPro;
    public event Action? Changed;

    private static string NewDevice(string file)
    {
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(file, id);
        return id;
    }

    public Task RefreshAsync() => RunAsync(async () =>
    {
        var status = await _http.GetFromJsonAsync<LicenceStatus>($"licence/{_device}", JsonOptions)
            ?? throw new JsonException("The licence service sent no status.");
        BillingAvailable = status.Billing;
        IsPro = status.Active;
        // A confirmed subscription ends the wait for checkout.
        Pending = status.Pending && !status.Active;
    });

    public Task BeginCheckoutAsync() => RunAsync(async () =>
    {
        MessagingSession.OpenExternalLink(await ReadLinkAsync("checkout"));
        Pending = true;
    });

    public Task OpenPortalAsync() => RunAsync(async () => MessagingSession.OpenExternalLink(await ReadLinkAsync("portal")));

    private async Task<string> ReadLinkAsync(string action)
    {
        using var response = await _http.PostAsJsonAsync(action, new { device = _device }, JsonOptions);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ServiceLink>(JsonOptions))?.Url
            ?? throw new JsonException("The licence service sent no link.");
    }

    /// <summary>One request at a time; a failure keeps the last known plan and shows an error.</summary>
    private async Task RunAsync(Func<Task> request)
    {
        if (_disposed || IsBusy)
            return;
        IsBusy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await request();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or NotSupportedException
            or OperationCanceledException)
        {
            Error = "The licence service couldn't be reached. Try again later.";
        }
        finally
        {
            IsBusy = false;
            if (!_disposed)
                Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _http.Dispose();
    }

    private sealed record LicenceStatus(bool Active, bool Pending, bool Billing);
    private sealed record ServiceLink(string Url);
}
