/*
 * Holds the app's fixed name, identifiers and reference links, and works out the service root
 * once, when the class is first used. An invalid root stops that first use, because an exception
 * thrown while initializing a static field reaches callers as a TypeInitializationException.
 */
using System.Reflection;

namespace RelayDesk.Services;

internal static class AppBrand
{
    public const string Name = "Harborlight Multi Accounts";
    public const string Developer = "Harborlight Studio";
    public const string ProductId = "harborlight-multi-accounts";

    public static readonly Uri ServiceRoot = ReadServiceRoot();
    public static readonly Uri Website = new("https://www.harborlight.example/");
    public static readonly Uri StudioPrivacy = new("https://harborlight.example/en/privacy/");
    public static readonly Uri WhatsAppPrivacy = new("https://www.whatsapp.com/legal/privacy-policy");
    public static readonly Uri WhatsAppTerms = new("https://www.whatsapp.com/legal/terms-of-service");
    public static readonly Uri TelegramPrivacy = new("https://telegram.org/privacy");
    public static readonly Uri TelegramTerms = new("https://telegram.org/tos");
    public static readonly Uri TranslationModel = new("https://huggingface.co/google/madlad400-3b-mt");
    public static readonly Uri ThaiModel = new("https://huggingface.co/google/gemma-4-E2B-it");
    public static readonly Uri ThaiRuntime = new("https://github.com/ggml-org/llama.cpp");
    public static readonly Uri LanguageNames = new("https://www.unicode.org/license.txt");
    public static readonly Uri LanguageDetector = new("https://github.com/adbar/py3langid");

    /// <summary>
    /// The ZalderenServiceRoot assembly metadata overrides the built-in default.
    /// </summary>
    private static Uri ReadServiceRoot()
    {
        // The first attribute with a matching key wins. A missing key gives null, so the default
        // address below is used.
        var configured = typeof(AppBrand).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(info => info.Key == "ZalderenServiceRoot")?.Value;
        // The root must be an absolute HTTPS address with no user info, query or fragment, and its
        // path must end in a slash. For example, a path of '/accounts' is rejected, while
        // '/accounts/' passes.
        if (!Uri.TryCreate(configured ?? "https://messenger.harborlight.example/harborlight-multi-accounts/",
                UriKind.Absolute, out var root) ||
            root.Scheme != Uri.UriSchemeHttps ||
            root.UserInfo.Length != 0 ||
            root.Query.Length != 0 ||
            root.Fragment.Length != 0 ||
            !root.AbsolutePath.EndsWith('/'))
        {
            throw new InvalidOperationException("The configured Harborlight service URL must be an HTTPS directory.");
        }
        return root;
    }
}
