/*
 * Fetches a small JSON release catalog from a fixed release root, checks every field, and returns
 * a release only when it is newer than the running assembly's three-part version. DownloadAsync
 * takes that UpdateRelease, streams the named installer into a new folder of its own, and checks
 * the size and SHA-256 as bytes arrive. VerifyInstallerAsync then checks the file's version
 * resource and its Authenticode signature through the system PowerShell. InstallerLaunch builds
 * the start info for the verified file, and RemoveDownload deletes a download together with its
 * folder. Both requests share one HttpClient, which Dispose releases.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace RelayDesk.Services;

/// <summary>
/// Checks the currently published online desktop release (independent of the private
/// per-user installation) and runs the verified per-user installer. Network access is restricted to the fixed service release root.
/// </summary>
internal sealed partial class WindowsUpdates : IDisposable
{
    /// <summary>
    /// 64 KiB cap on the catalog body, also used as the copy buffer and file buffer size in
    /// DownloadAsync.
    /// </summary>
    private const int CatalogLimit = 64 * 1024;
    /// <summary>
    /// Upper bound of 300 MiB on the declared installer size, which keeps byte counts within int.
    /// </summary>
    private const int SetupLimit = 300 * 1024 * 1024;
    private const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALDERENMultiAccounts";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static Version CurrentVersion { get; } = Version.Parse(typeof(WindowsUpdates).Assembly.GetName().Version!.ToString(3));
    private readonly string _folder;
    private readonly Uri _releaseRoot;
    private readonly HttpClient _http;

    internal WindowsUpdates(string dataFolder, Uri? releaseRoot = null, HttpMessageHandler? handler = null)
    {
        _folder = Path.Combine(dataFolder, "Updates");
        _releaseRoot = releaseRoot ?? new Uri(AppBrand.ServiceRoot, "releases/windows/");
        // Redirects are off, so a response cannot move either request away from the release root.
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    internal async Task<UpdateRelease?> CheckAsync(CancellationToken cancellation)
    {
        using var response = await _http.GetAsync(new Uri(_releaseRoot, "latest.json"), HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false and passes here; the bounded read below still
        // enforces the cap.
        if (response.Content.Headers.ContentLength > CatalogLimit)
        {
            throw new InvalidDataException("The update manifest is too large.");
        }
        // Separate 15-second limit on reading the body, linked so the caller's cancellation still
        // applies.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        using var body = await response.Content.ReadAsStreamAsync(limit.Token);
        // One byte more than the cap is requested, so a body over 64 KiB yields 65537 bytes and is
        // rejected, while a shorter body ends early without throwing.
        var data = new byte[CatalogLimit + 1];
        int length = await body.ReadAtLeastAsync(data, data.Length, false, limit.Token);
        if (length > CatalogLimit)
        {
            throw new InvalidDataException("The update manifest is too large.");
        }
        return ParseCatalog(data.AsSpan(0, length), CurrentVersion);
    }

    /// <summary>
    /// Shape of latest.json, bound with web defaults (camelCase, case-insensitive names); absent
    /// fields arrive as null or 0 and then fail the checks.
    /// </summary>
    private sealed record Catalog(string Product, string Architecture, string Version, string[]? Changes, int Size, string? Sha256);

    /// <summary>
    /// Any failed check throws, so null means only a valid release that is not newer, e.g. catalog
    /// 1.2.3 against current 1.2.3. The ToString(3) round trip rejects forms like 1.02.3, which
    /// parse to 1.2.3. Malformed JSON throws from the deserializer.
    /// </summary>
    internal static UpdateRelease? ParseCatalog(ReadOnlySpan<byte> data, Version current)
    {
        if (!(JsonSerializer.Deserialize<Catalog>(data, Json) is { } info
            && info.Product == "zalderen-multi-accounts"
            && info.Architecture == "win-x64"
            && info.Version is not null
            && ReleaseVersion().IsMatch(info.Version)
            && Version.TryParse(info.Version, out Version? version)
            && version.ToString(3) == info.Version
            && info.Size is >= 1024 and <= SetupLimit
            && info.Sha256 is not null
            && Digest().IsMatch(info.Sha256)
            && info.Changes is { Length: > 0 and <= 20 } lines
            && !lines.Any(line => string.IsNullOrWhiteSpace(line) || line.Length > 500 || line.Any(char.IsControl))))
        {
            throw new InvalidDataException("The release information could not be verified.");
        }
        return version <= current ? null : new UpdateRelease(version, info.Changes!, info.Size, info.Sha256!);
    }

    internal async Task<string> DownloadAsync(UpdateRelease release, IProgress<double> progress, CancellationToken cancellation)
    {
        // A fresh GUID folder keeps each attempt apart, and CreateNew below fails rather than
        // overwrite an existing file.
        string folder = Path.Combine(_folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, release.FileName);
        try
        {
            using var response = await _http.GetAsync(new Uri(_releaseRoot, release.FileName), HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // Content-Length is optional; when present it must equal the catalog size, and the
            // running total enforces the size either way.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            {
                throw new InvalidDataException("The update download has an unexpected size.");
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var input = await response.Content.ReadAsStreamAsync(cancellation);
            await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, CatalogLimit, true);
            var buffer = new byte[CatalogLimit];
            int total = 0, reported = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                total += read;
                // Checked per chunk, before writing, so an oversized stream never writes past the
                // declared size.
                if (total > release.Size)
                {
                    throw new InvalidDataException("The update download exceeded its expected size.");
                }
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                // Long arithmetic because total * 100 can exceed int near 300 MiB; e.g. 524288 of
                // 1048576 bytes gives 50, reported once as 0.5.
                int percent = (int)(total * 100L / release.Size);
                if (percent != reported)
                {
                    reported = percent;
                    progress.Report(percent / 100d);
                }
            }
            // A short stream and a hash mismatch both fail here; the hex comparison ignores case,
            // so either case in the catalog matches.
            if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update download did not match its published SHA-256 checksum.");
            }
            return file;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and its folder before
            // rethrowing.
            RemoveDownload(file);
            throw;
        }
    }

    internal static async Task VerifyInstallerAsync(string file, UpdateRelease release, CancellationToken cancellation)
    {
        // The version resource must name the product and the release version before the slower
        // signature check runs.
        var version = FileVersionInfo.GetVersionInfo(file);
        if (version.ProductName != "ZALDEREN Multi Accounts" || version.ProductVersion != release.Version.ToString(3))
        {
            throw new InvalidDataException("The update is for a different app or version.");
        }
        // PowerShell is started by absolute path, and PSModulePath is removed below, so the
        // security module loads only from $PSHOME.
        var signature = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        signature.Environment.Remove("PSModulePath");
        // The path goes through an environment variable and is never spliced into the script text.
        signature.Environment["ZALDEREN_MULTI_UPDATE_FILE"] = file;
        signature.ArgumentList.Add("-NoProfile");
        signature.ArgumentList.Add("-NonInteractive");
        signature.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. The
        // script exits 1 unless the signature is valid Authenticode, timestamped and from the
        // certificate with the fixed thumbprint.
        signature.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes("""
            $ErrorActionPreference = 'Stop'
            Import-Module (Join-Path $PSHOME 'Modules\Microsoft.PowerShell.Security\Microsoft.PowerShell.Security.psd1')
            $signature = Get-AuthenticodeSignature -LiteralPath $env:ZALDEREN_MULTI_UPDATE_FILE
            if ($signature.Status -ne 'Valid' -or $signature.SignatureType -ne 'Authenticode' -or
                !$signature.TimeStamperCertificate -or
                $signature.SignerCertificate.Thumbprint -ne 'B2742563B01EB4F7F8973C1E65B8449FB638B1EF') { exit 1 }
            exit 0
            """)));
        using Process verifier = Process.Start(signature)
            ?? throw new InvalidOperationException("Windows could not verify the installer publisher.");
        // Cancellation ends the wait by throwing, so the exit code is read only after a normal
        // exit.
        await verifier.WaitForExitAsync(cancellation);
        if (verifier.ExitCode != 0)
        {
            throw new InvalidDataException("The update lacks a valid, timestamped ZALDEREN publisher signature.");
        }
    }

    internal static ProcessStartInfo InstallerLaunch(string file)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) };
        using var key = Registry.CurrentUser.OpenSubKey(Registration);
        string? location = key?.GetValue("InstallLocation") as string;
        // --update-from and this process ID are added only when the running executable is
        // RelayDesk.exe in the registered per-user install location, compared case-insensitively;
        // otherwise the installer gets no arguments.
        if (!string.IsNullOrEmpty(location) && string.Equals(Path.Combine(location, "RelayDesk.exe"), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add("--update-from");
            start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return start;
    }

    internal static void RemoveDownload(string file)
    {
        try
        {
            // The non-recursive folder delete succeeds only once the folder is empty; IO and
            // access errors are ignored and leave leftovers in place.
            File.Delete(file);
            Directory.Delete(Path.GetDirectoryName(file)!);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Dispose() => _http.Dispose();
    /// <summary>
    /// Exactly three dot-separated parts of one to five digits each.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseVersion();
    /// <summary>
    /// Exactly 64 hex digits, the length of a hex SHA-256 digest.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Digest();
}

/// <summary>A verified catalog entry; the installer is published under the root as FileName.</summary>
internal sealed record UpdateRelease(Version Version, string[] Changes, int Size, string Sha256)
{
    /// <summary>
    /// Used both as the path under the release root and as the local file name; e.g. version 1.2.3
    /// gives a name ending in -Setup-1.2.3.exe.
    /// </summary>
    public string FileName => $"ZALDEREN-Multi-Accounts-Setup-{Version.ToString(3)}.exe";
}
