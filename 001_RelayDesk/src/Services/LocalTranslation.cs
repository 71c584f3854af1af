/*
 * Downloads two pinned model packages, checking each file's size and SHA-256, unpacks a bundled
 * Python runtime, and keeps one long-lived worker process that answers each JSON request line with
 * one JSON line. Background TranslateAsync batches fill a bounded cache that GetTranslation reads.
 * Reply drafts and automatic replies go through RunInteractiveAsync, which raises a counter that
 * makes background batches yield. A single-slot semaphore serializes every worker and
 * GemmaTranslation call, and Dispose cancels a shared lifetime token so pending downloads, waits
 * and requests stop.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RelayDesk.Services;

/// <summary>Downloads pinned local translation models and translates messages with them.</summary>
internal sealed class LocalTranslation : IDisposable
{
    /// <summary>
    /// Upper bound in characters per text. Background batches skip longer texts, reply translation
    /// rejects them, and an automatic reply translated beyond it counts as a failure.
    /// </summary>
    public const int MaxTextLength = 12_000;
    /// <summary>
    /// Embedded zip that PrepareRuntime extracts. Its presence, together with GemmaTranslation's
    /// runtime resource, decides CanInstall.
    /// </summary>
    private const string RuntimeResource = "RelayDesk.Translation.Runtime";
    /// <summary>
    /// Embedded script that PrepareRuntime copies to worker.py before every worker start, so the
    /// script on disk matches the assembly.
    /// </summary>
    private const string WorkerResource = "RelayDesk.Translation.Worker";
    /// <summary>
    /// Folder names under the Translation directory, one per model package. The multilingual folder
    /// path is also passed to the worker as its model argument.
    /// </summary>
    private const string MultilingualFolder = "madlad400-int8";
    private const string ThaiFolder = "gemma-4-thai";
    /// <summary>
    /// Also used to build the weights path handed to GemmaTranslation, so it must match the file
    /// name in the Thai package.
    /// </summary>
    private const string ThaiWeights = "gemma-4-E2B-it-Q4_0.gguf";
    /// <summary>
    /// Maximum number of new texts one background call handles. Remaining texts wait for later
    /// calls, because they are still missing from the cache.
    /// </summary>
    private const int BatchSize = 8;
    /// <summary>
    /// Cache entry limit. When an insert pushes the count to 2,501, the oldest inserted key is
    /// evicted.
    /// </summary>
    private const int CacheCapacity = 2_500;
    /// <summary>
    /// Web defaults write camelCase names, so the anonymous requests serialize as "target", "texts"
    /// and "detect".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private sealed record ModelFile(string Name, long Length, string Sha256);
    private sealed record ModelPackage(string Folder, string Url, ModelFile[] Files);
    /// <summary>
    /// Pinned packages: each file has an exact byte length and a hex SHA-256. HasFile checks only
    /// the length; the hash is checked only right after a download.
    /// </summary>
    private static readonly ModelPackage[] Models =
    [
        new(MultilingualFolder, "https://huggingface.co/cstr/madlad400-3b-ct2-int8/resolve/fd0b55729c074372eb84b52b9309a00dc65c40c4/",
        [
            new("config.json", 224L, "90fb54962455a4e0a0bc7235c0f063d7e46d9c1a1ae003af8059809abd6aeece"),
            new("shared_vocabulary.json", 5_477_099L, "c327551ce3ca6efc7b437e11a267f79979893332dda8a1d146e2c950815193f8"),
            new("spiece.model", 4_427_844L, "ef11ac9a22c7503492f56d48dce53be20e339b63605983e9f27d2cd0e0f3922c"),
            new("model.bin", 2_950_208_290L, "890ed3b7e4654dcf1b9e7f2ce6ce641447462e782881e81aac443568eb1ca702")
        ]),
        new(ThaiFolder, "https://huggingface.co/ggml-org/gemma-4-E2B-it-GGUF/resolve/2a8538c2e2d4687953a86c422c7c623cfd022880/",
        [
            new(ThaiWeights, 2_841_481_184L, "8e30dff3ac4c8434c49a7036fa15564bdbb6044e42bf04550bf1a096ad7e6a52")
        ])
    ];
    /// <summary>
    /// Only connection setup is limited, to 15 seconds, and the overall timeout is off, because
    /// multi-gigabyte files can take far longer. DownloadAsync puts its own 45-second limits on the
    /// header wait and on each read.
    /// </summary>
    private static readonly HttpClient DownloadClient = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };
    /// <summary>
    /// Holds one request at a time, so each response line the worker writes pairs with the request
    /// just sent.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Cancelled by Dispose. Its token drives downloads and background batches, and it is linked
    /// into every interactive request.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Keyed by target code and original text. The value is either the translation or the original
    /// text itself when no translation is needed.
    /// </summary>
    private readonly Dictionary<(string Target, string Source), string> _cache = [];
    /// <summary>
    /// Insertion order of cache keys, used for first-in-first-out eviction.
    /// </summary>
    private readonly Queue<(string Target, string Source)> _cacheOrder = [];
    private readonly string _folder;
    private readonly string _runtimeFolder;
    private readonly GemmaTranslation _gemma;
    /// <summary>
    /// Current worker, null before the first start and after StopWorker.
    /// </summary>
    private Process? _worker;
    /// <summary>
    /// Language codes from the worker's ready line. When a target's primary code is not among them,
    /// the worker's detections are not relied on for that target.
    /// </summary>
    private string[] _detectorLanguages = [];
    /// <summary>
    /// Interactive requests queued or running. While it is above zero, background batches return at
    /// their next check.
    /// </summary>
    private int _interactiveRequests;
    /// <summary>
    /// Background calls do nothing until this time after a failure.
    /// </summary>
    private DateTimeOffset _retryAt;
    /// <summary>
    /// Set by Dispose. Afterwards no Error text is set and no Changed event is raised from
    /// failures.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Builds paths from the workspace without touching the network or starting processes.
    /// IsInstalled is computed once here from file sizes and also requires CanInstall, so a build
    /// missing either embedded runtime never reports installed.
    /// </summary>
    public LocalTranslation(string workspace)
    {
        _folder = Path.Combine(workspace, "Translation");
        _runtimeFolder = Path.Combine(_folder, "runtime-py314-ct492");
        _gemma = new GemmaTranslation(
            Path.Combine(_folder, "runtime-llama-b13024"),
            Path.Combine(_folder, ThaiFolder, ThaiWeights));
        var assembly = typeof(LocalTranslation).Assembly;
        CanInstall = assembly.GetManifestResourceInfo(RuntimeResource) is not null
            && assembly.GetManifestResourceInfo(GemmaTranslation.RuntimeResource) is not null;
        IsInstalled = CanInstall && Models.All(package => package.Files.All(file => HasFile(Path.Combine(_folder, package.Folder), file)));
    }

    /// <summary>
    /// Read once from an embedded JSON resource. It must contain an "en" entry for Language to have
    /// its fallback.
    /// </summary>
    public static IReadOnlyList<TranslationLanguage> Languages { get; } = LoadLanguages();
    public bool CanInstall { get; }
    public bool IsInstalled { get; private set; }
    public bool IsInstalling { get; private set; }
    public bool PauseAutomaticTranslation => _interactiveRequests > 0;
    public double Progress { get; private set; }
    public string? Error { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Unlike FindLanguage, this never returns null: an unknown code falls back to English. First
    /// throws if the list lacks "en".
    /// </summary>
    public static TranslationLanguage Language(string? code)
    {
        return FindLanguage(code) ?? Languages.First(value => value.Code == "en");
    }

    public static TranslationLanguage? FindLanguage(string? code)
    {
        // Exact, case-sensitive match, so "pt_BR" will not find "pt-BR".
        return Languages.FirstOrDefault(value => value.Code == code);
    }

    private static string PrimaryLanguage(string code)
    {
        // Keeps the text before the first hyphen or underscore: "pt-BR" and "pt_BR" both give
        // "pt", and "en" stays "en".
        return code.Split(['-', '_'], 2)[0];
    }

    public static bool SameLanguage(string? source, string target)
    {
        // A null or empty source never matches, so an unknown detection counts as a different
        // language and is translated.
        return !string.IsNullOrEmpty(source) && PrimaryLanguage(source).Equals(PrimaryLanguage(target), StringComparison.OrdinalIgnoreCase);
    }

    public string? GetTranslation(string target, string text)
    {
        // Null both on a miss and when the stored value equals the original text, so callers show
        // a translation only when one differs.
        return _cache.TryGetValue((target, text), out var translated) && text != translated ? translated : null;
    }

    /// <summary>
    /// Downloads, in declared order, every file that is missing or has the wrong size, and reports
    /// one progress value over the combined byte total. Calls made while installing, after a
    /// finished install, after Dispose, or when CanInstall is false return at once. Only the listed
    /// exception types become Error; others propagate, but finally still resets IsInstalling.
    /// </summary>
    public async Task InstallAsync()
    {
        if (_closed || IsInstalling || IsInstalled || !CanInstall) return;
        IsInstalling = true;
        Error = null;
        Progress = 0;
        Changed?.Invoke();
        try
        {
            // Files already present still add their length to completed, so progress on a resumed
            // install starts past them.
            var total = Models.Sum(package => package.Files.Sum(file => file.Length));
            long completed = 0;
            var cancellation = _lifetime.Token;
            foreach (var package in Models)
            {
                var modelFolder = Path.Combine(_folder, package.Folder);
                Directory.CreateDirectory(modelFolder);
                foreach (var file in package.Files)
                {
                    // A wrong-size file is downloaded again from the start, because the temporary
                    // file is recreated and then moved over it.
                    if (!HasFile(modelFolder, file)) await DownloadAsync(modelFolder, package.Url, file, completed, total, cancellation);
                    completed += file.Length;
                }
            }
            IsInstalled = true;
            Progress = 1;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException or CryptographicException or TimeoutException)
        {
            if (!_closed) Error = "The model download could not be completed. You can retry from settings.";
        }
        finally
        {
            IsInstalling = false;
            if (!_closed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Streams one file into a ".partial" sibling while hashing it, and moves it over the
    /// destination only after the length and SHA-256 match. A failed download therefore never
    /// replaces the destination.
    /// </summary>
    private async Task DownloadAsync(string folder, string url, ModelFile file, long completed, long total, CancellationToken cancellation)
    {
        var destination = Path.Combine(folder, file.Name);
        var temporary = destination + ".partial";
        // ResponseHeadersRead lets the body stream instead of being buffered in memory. The
        // 45-second limit covers only the wait for headers.
        using var response = await DownloadClient.GetAsync(url + file.Name + "?download=true", HttpCompletionOption.ResponseHeadersRead, cancellation)
            .WaitAsync(TimeSpan.FromSeconds(45), cancellation);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        long downloaded = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[256 * 1024];
            while (true)
            {
                // Each read has its own 45-second limit, so a stalled connection ends with
                // TimeoutException, which InstallAsync reports as a download error.
                int read = await input.ReadAsync(buffer, cancellation).AsTask().WaitAsync(TimeSpan.FromSeconds(45), cancellation);
                if (read == 0) break;
                downloaded += read;
                // Stops as soon as the body grows past the pinned length instead of writing an
                // oversized file.
                if (downloaded > file.Length) throw new IOException("Unexpected model file size.");
                hash.AppendData(buffer.AsSpan(0, read));
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                // Fraction across all files. An event fires only when it grows by at least 0.002;
                // over the roughly 5.8 GB total that is about every 11.6 MB, or about 500 events,
                // instead of one per 256 KB buffer.
                var value = (double)(completed + downloaded) / total;
                if (value - Progress >= 0.002) { Progress = value; Changed?.Invoke(); }
            }
        }
        // A short body fails here too. The hash comparison ignores case because
        // Convert.ToHexString produces uppercase.
        if (downloaded != file.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Model checksum verification failed.");
        File.Move(temporary, destination, overwrite: true);
    }

    public async Task TranslateAsync(string target, IEnumerable<string> texts)
    {
        // Returns quietly when an interactive request is pending or within the 15-second back-off
        // after a failure; the same texts come back on later calls.
        if (_closed || !IsInstalled || PauseAutomaticTranslation || DateTimeOffset.UtcNow < _retryAt)
            return;
        // Blank, oversized, letterless and already cached texts are dropped before duplicates are
        // removed and the batch is cut to eight.
        var batch = texts.Where(text => text.Length is > 0 and <= MaxTextLength && text.Any(char.IsLetter) &&
            !_cache.ContainsKey((target, text))).Distinct().Take(BatchSize).ToArray();
        if (batch.Length == 0)
            return;
        var entered = false;
        try
        {
            var cancellation = _lifetime.Token;
            await _gate.WaitAsync(cancellation);
            entered = true;
            // Checked again after the wait, because an interactive request may have queued
            // meanwhile. The checks inside the loop let a long batch yield between texts and keep
            // the results already stored.
            if (PauseAutomaticTranslation) return;
            var detectedSources = await DetectLanguagesAsync(batch, cancellation);
            // When the worker cannot detect the target's primary language, every text is detected
            // with GemmaTranslation. When worker detection failed, this stays false and each text
            // falls back on its own below.
            var useGemmaForDetection = detectedSources is not null &&
                !_detectorLanguages.Contains(PrimaryLanguage(target), StringComparer.OrdinalIgnoreCase);
            var multilingual = new List<string>();
            var language = Language(target);
            for (var index = 0; index < batch.Length; index++)
            {
                if (PauseAutomaticTranslation) return;
                var text = batch[index];
                if (_cache.ContainsKey((target, text)))
                    continue;
                // GemmaTranslation detects when forced above, or when the worker had no answer for
                // this text and it has at least eight letters. A shorter text without an answer
                // gets a null source, which SameLanguage treats as different, so it is translated.
                var source = useGemmaForDetection || detectedSources?[index] is null &&
                    text.Count(char.IsLetter) >= 8
                    ? await _gemma.DetectLanguageAsync([text], cancellation)
                    : detectedSources?[index];
                // "zxx" is the ISO 639 code for no linguistic content. Such texts, like
                // same-language ones, are cached as themselves so they are not sent again.
                if (SameLanguage(source, target) || source == "zxx")
                {
                    Store(target, text, null);
                    continue;
                }
                var translated = GemmaTranslation.UsesThai(target, text)
                    ? await _gemma.TranslateAsync(language, text, cancellation)
                    : null;
                // Stops before storing if Dispose cancelled during the GemmaTranslation call.
                cancellation.ThrowIfCancellationRequested();
                if (translated is null) multilingual.Add(text);
                else Store(target, text, translated);
            }
            if (!PauseAutomaticTranslation && multilingual.Count > 0)
            {
                // No usable reply is a failure, so the batch is retried rather than stored untranslated.
                var translations = await TranslateMultilingualAsync(target, multilingual, cancellation)
                    ?? throw new IOException("The local translator returned no usable result.");
                // Order matches the multilingual list, and ReadWorkerArrayAsync has already
                // checked the count. A blank entry stores the original text.
                for (var index = 0; index < multilingual.Count; index++)
                    Store(target, multilingual[index], translations[index]);
            }
            // A successful batch clears an earlier error and tells listeners.
            if (Error is not null) { Error = null; Changed?.Invoke(); }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or JsonException or TimeoutException or OperationCanceledException)
        {
            // The worker is stopped so the next call starts a fresh process, instead of reading a
            // reply left over from the failed request.
            StopWorker();
            _retryAt = DateTimeOffset.UtcNow.AddSeconds(15);
            if (!_closed)
            {
                Error = "The local translator is temporarily unavailable. It will retry automatically.";
                Changed?.Invoke();
            }
        }
        finally
        {
            // Released only if acquired, since the wait itself can throw on cancellation.
            if (entered) _gate.Release();
        }
    }

    /// <summary>Detects the language of the customer's recent messages and returns the matching
    /// translation language, if any.</summary>
    public async Task<TranslationLanguage?> SuggestReplyLanguageAsync(
        IEnumerable<string> recent, CancellationToken cancellation)
    {
        if (_closed || !IsInstalled) return null;
        // Keeps up to five messages with at least four letters, each cut to its first 360
        // characters, in the order given.
        var sample = recent
            .Where(message => message.Count(char.IsLetter) >= 4)
            .Take(5)
            .Select(message => message[..Math.Min(360, message.Length)])
            .ToArray();
        if (sample.Length == 0) return null;
        return await RunInteractiveAsync(async token =>
        {
            var detected = await DetectLanguagesAsync(sample, token);
            // Takes the first worker detection that maps to a known language. If none maps or the
            // worker failed, GemmaTranslation detects over the whole sample and its answer is
            // mapped the same way, possibly to null.
            return detected?.Select(FindDetectedLanguage).FirstOrDefault(language => language is not null)
                ?? FindDetectedLanguage(await _gemma.DetectLanguageAsync(sample, token));
        }, cancellation);
    }

    /// <summary>Translates an automatic reply into the saved reply language, or else into the
    /// detected language of the received text. Returns null when the translation fails.</summary>
    public async Task<string?> ComposeAutoReplyAsync(TranslationLanguage source,
        string? savedLanguage, string? receivedText, string original, CancellationToken cancellation)
    {
        // A saved language code wins. Detection runs only without one, and only for received text
        // with at least four letters; before the models are installed that case returns null
        // rather than the original.
        var target = FindLanguage(savedLanguage);
        if (target is null && receivedText is not null && receivedText.Count(char.IsLetter) >= 4)
        {
            if (!IsInstalled) return null;
            target = await SuggestReplyLanguageAsync(new[] { receivedText }, cancellation);
        }
        // Returns the original when no target is found or both share a primary language. Otherwise
        // it returns the translated text, or null when translation failed, came back empty, or is
        // longer than MaxTextLength.
        return target is null || SameLanguage(source.Code, target.Code)
            ? original
            : (await TranslateReplyAsync(source, target, original, cancellation) is { Text: { Length: > 0 and <= MaxTextLength } translated } ? translated : null);
    }

    /// <summary>Translates a composer draft of chat <paramref name="chatId"/> into the language its
    /// recent messages are written in. Null when that language can't be told.</summary>
    public async Task<ReplyTranslation?> TranslateAsync(TranslationLanguage source, string draft,
        IEnumerable<string>? recent, CancellationToken cancellation, string? chatId)
    {
        // A null list becomes empty, which yields no sample and so a null result.
        var target = await SuggestReplyLanguageAsync(recent ?? [], cancellation);
        return target is null ? null : await TranslateReplyAsync(source, target, draft, cancellation);
    }

    /// <summary>Translates an agent's reply into the target language before it is sent.</summary>
    public async Task<ReplyTranslation?> TranslateReplyAsync(TranslationLanguage source,
        TranslationLanguage target, string text, CancellationToken cancellation)
    {
        // Null after Dispose, before install, and for blank or oversized text. A same-language
        // pair or letterless text comes back unchanged, flagged the way ReviewReply flags
        // unchanged text, without touching the worker.
        if (_closed || !IsInstalled || text.Length > MaxTextLength || string.IsNullOrWhiteSpace(text)) return null;
        if (SameLanguage(source.Code, target.Code) || !text.Any(char.IsLetter)) return new(text, true);
        return await RunInteractiveAsync(async token =>
        {
            var detected = await DetectLanguagesAsync([text], token);
            var detectedCode = detected?[0];
            // The worker's answer is kept only when its detector lists the target's primary
            // language. Otherwise texts with at least eight letters are detected again with
            // GemmaTranslation, while shorter ones keep the worker's answer, possibly null.
            var detectedIsReliable = detectedCode is not null && _detectorLanguages.Contains(
                PrimaryLanguage(target.Code), StringComparer.OrdinalIgnoreCase);
            if (!detectedIsReliable && text.Count(char.IsLetter) >= 8)
                detectedCode = await _gemma.DetectLanguageAsync([text], token);

            // A reply already written in the target language is kept as it is.
            if (SameLanguage(detectedCode, target.Code)) return new ReplyTranslation(text, true);

            // A detected known language replaces the given source, so a reply typed in a different
            // language from the agent's setting is translated from the language it is actually in.
            source = FindDetectedLanguage(detectedCode) ?? source;
            // GemmaTranslation is tried first for a Thai source or when UsesThai selects it. A
            // null result falls through to the worker.
            if (source.Code == "th" || GemmaTranslation.UsesThai(target.Code, text))
            {
                var gemmaTranslation = await _gemma.TranslateAsync(target, text, token, source);
                if (gemmaTranslation is not null)
                    return ReviewReply(text, gemmaTranslation);
            }

            try
            {
                var translated = await TranslateMultilingualAsync(target.Code, [text], token);
                // A blank result is a failure. ReviewReply marks a result unchanged when it
                // differs only in whitespace, punctuation or case.
                return string.IsNullOrWhiteSpace(translated?[0]) ? null : ReviewReply(text, translated![0]);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The worker is stopped before rethrowing, because its unread reply would
                // otherwise be taken by the next request as its own.
                StopWorker();
                throw;
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or JsonException or TimeoutException)
            {
                // Other failures give null, and the next request starts a new worker.
                StopWorker();
                return null;
            }
        }, cancellation);
    }

    /// <summary>
    /// Runs an operation under the gate with a token that either the caller or Dispose can cancel.
    /// The counter rises before the wait, so a background batch holding the gate sees
    /// PauseAutomaticTranslation at its next check and returns early. The outer finally lowers the
    /// counter even when the wait is cancelled.
    /// </summary>
    private async Task<T> RunInteractiveAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        try
        {
            _interactiveRequests++;
            await _gate.WaitAsync(linked.Token);
            try { return await operation(linked.Token); }
            finally { _gate.Release(); }
        }
        finally { _interactiveRequests--; }
    }

    private async Task<string[]?> TranslateMultilingualAsync(string target, IReadOnlyList<string> texts, CancellationToken cancellation)
    {
        // The reply must carry a "translations" array with one entry per text, in order.
        return await ReadWorkerArrayAsync(new { target, texts }, "translations", texts.Count, cancellation);
    }

    /// <summary>
    /// Any listed failure other than the caller's cancellation gives null, so callers can fall back
    /// to GemmaTranslation. The worker is stopped so the next request starts a fresh process.
    /// </summary>
    private async Task<string[]?> DetectLanguagesAsync(IReadOnlyList<string> texts, CancellationToken cancellation)
    {
        try
        {
            return await ReadWorkerArrayAsync(new { detect = true, texts }, "languages", texts.Count, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            StopWorker();
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or JsonException or TimeoutException)
        {
            StopWorker();
            return null;
        }
    }

    private static TranslationLanguage? FindDetectedLanguage(string? code)
    {
        // Hyphens become underscores and case is ignored, so "pt-BR" matches "pt_br". "zh_Hans" or
        // "zh-Hans" maps to "zh". A null code matches nothing.
        code = code?.Replace('-', '_');
        if (string.Equals(code, "zh_Hans", StringComparison.OrdinalIgnoreCase)) code = "zh";
        return Languages.FirstOrDefault(language => language.Code.Replace('-', '_')
            .Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the request as one line and reads exactly one line back within two minutes. End of
    /// output throws IOException. A reply without the field, or with a different element count,
    /// gives null; non-string elements make GetString throw.
    /// </summary>
    private async Task<string[]?> ReadWorkerArrayAsync(object request, string field, int count, CancellationToken cancellation)
    {
        var worker = await StartWorkerAsync(cancellation);
        var payload = JsonSerializer.Serialize(request, JsonOptions);
        await worker.StandardInput.WriteLineAsync(payload.AsMemory(), cancellation);
        var line = await worker.StandardOutput.ReadLineAsync(cancellation).AsTask().WaitAsync(TimeSpan.FromMinutes(2), cancellation)
            ?? throw new IOException("The local translation process ended.");
        using var document = JsonDocument.Parse(line);
        return document.RootElement.TryGetProperty(field, out var values) && values.GetArrayLength() == count
            ? values.EnumerateArray().Select(item => item.GetString()).ToArray()
            : null;
    }

    private async Task<Process> StartWorkerAsync(CancellationToken cancellation)
    {
        // A running worker is reused. An exited one is disposed before a new one is prepared on
        // the thread pool.
        if (_worker is { HasExited: false }) return _worker;
        StopWorker();
        await Task.Run(PrepareRuntime, cancellation);
        cancellation.ThrowIfCancellationRequested();

        var info = new ProcessStartInfo(Path.Combine(_runtimeFolder, "python.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = _runtimeFolder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // Python's -u turns off output buffering, so each reply line arrives as soon as the worker
        // writes it.
        info.ArgumentList.Add("-u");
        info.ArgumentList.Add(Path.Combine(_runtimeFolder, "worker.py"));
        info.ArgumentList.Add(Path.Combine(_folder, MultilingualFolder));
        info.Environment["CT2_PACKED_GEMM"] = "0";
        var worker = Process.Start(info) ?? throw new IOException("Could not start local translation.");
        // Stored before the ready check, so a start that fails afterwards is still killed by the
        // callers' StopWorker.
        _worker = worker;
        // Standard error is drained asynchronously with no handler, so a full error pipe cannot
        // block the worker.
        worker.BeginErrorReadLine();
        // Closed output yields "{}", which then fails the ready check with IOException.
        var readyLine = await worker.StandardOutput.ReadLineAsync(cancellation).AsTask().WaitAsync(TimeSpan.FromSeconds(90), cancellation) ?? "{}";
        using var ready = JsonDocument.Parse(readyLine);
        if (!ready.RootElement.TryGetProperty("ready", out var value) || !value.GetBoolean())
            throw new IOException("The local translation model did not start.");
        _detectorLanguages = JsonSerializer.Deserialize<string[]>(ready.RootElement.GetProperty("languageCodes")) ?? [];
        return worker;
    }

    /// <summary>
    /// Extracts the zip only when the marker, python.exe or the detector data file is missing. The
    /// marker is written after extraction, so an interrupted extraction is repeated on the next
    /// start.
    /// </summary>
    private void PrepareRuntime()
    {
        Directory.CreateDirectory(_runtimeFolder);
        var marker = Path.Combine(_runtimeFolder, "runtime.ready");
        var assembly = typeof(LocalTranslation).Assembly;
        if (!File.Exists(marker) || !File.Exists(Path.Combine(_runtimeFolder, "python.exe")) ||
            !File.Exists(Path.Combine(_runtimeFolder, "packages", "py3langid", "data", "model.npz.xz")))
        {
            using var stream = assembly.GetManifestResourceStream(RuntimeResource)
                ?? throw new IOException("The local translation runtime was not bundled.");
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            archive.ExtractToDirectory(_runtimeFolder, overwriteFiles: true);
            File.WriteAllText(marker, "python 3.14 / CTranslate2 4.9.2 / py3langid 0.4.0");
        }
        using (var stream = assembly.GetManifestResourceStream(WorkerResource)!)
        using (var file = File.Create(Path.Combine(_runtimeFolder, "worker.py")))
            stream.CopyTo(file);
    }

    private void Store(string target, string text, string? translation)
    {
        var key = (target, text);
        // Any returned result means the current version of this message was checked.
        var stored = string.IsNullOrWhiteSpace(translation) || ComparableText(translation) == ComparableText(text)
            ? text : translation.Trim();
        // TryAdd keeps the first result for a key, and only new keys are queued, so the queue and
        // the dictionary always hold the same keys.
        if (_cache.TryAdd(key, stored))
        {
            _cacheOrder.Enqueue(key);
            if (_cache.Count > CacheCapacity) _cache.Remove(_cacheOrder.Dequeue());
        }
    }

    private static string ComparableText(string text)
    {
        // Drops whitespace and punctuation and uppercases the rest: "Hello, world!" and "hello
        // world" both give "HELLOWORLD".
        return new string(text.Where(character => !char.IsWhiteSpace(character) && !char.IsPunctuation(character)).ToArray()).ToUpperInvariant();
    }

    private static ReplyTranslation ReviewReply(string source, string translated)
    {
        // The second value is true when the result matches the source under ComparableText; the
        // source is then returned as it was written.
        return ComparableText(source) == ComparableText(translated)
            ? new ReplyTranslation(source, true) : new ReplyTranslation(translated, false);
    }

    private static bool HasFile(string folder, ModelFile file)
    {
        var info = new FileInfo(Path.Combine(folder, file.Name));
        // Size only, with no hash check, so a same-length file with other content counts as
        // present.
        return info is { Exists: true } && info.Length == file.Length;
    }

    private static TranslationLanguage[] LoadLanguages()
    {
        using var stream = typeof(LocalTranslation).Assembly.GetManifestResourceStream("RelayDesk.Translation.Languages")!;
        return JsonSerializer.Deserialize<TranslationLanguage[]>(stream, JsonOptions)!;
    }

    private void StopWorker()
    {
        // The field is cleared first, so later calls start fresh even if Kill throws. Errors from
        // a process that has already exited are ignored.
        var worker = _worker;
        _worker = null;
        if (worker is null) return;
        try { if (!worker.HasExited) worker.Kill(entireProcessTree: true); }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        worker.Dispose();
    }

    public void Dispose()
    {
        // _closed is set first, so failures caught while work unwinds do not set Error or raise
        // Changed. Cancelling the lifetime token aborts downloads, waits and worker reads before
        // the worker is killed.
        _closed = true;
        _lifetime.Cancel();
        _gemma.Dispose();
        StopWorker();
        _cache.Clear();
        _cacheOrder.Clear();
    }
}
