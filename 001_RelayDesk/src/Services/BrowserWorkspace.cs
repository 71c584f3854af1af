/*
 * Creates WebView2 controls that share one browser environment built on a single data folder, and
 * gives each account its own named profile. PrepareAsync creates the folder first. InitializeAsync
 * lets at most three startups run at once and reuses one environment task. DeleteProfileAsync
 * briefly hosts a hidden view only to delete a profile.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WebViewElement = Microsoft.Web.WebView2.Wpf.WebView2;

namespace RelayDesk.Services;

internal sealed class BrowserWorkspace
{
    private readonly string _dataFolder;
    private readonly SemaphoreSlim _startupSlots;
    private Task<CoreWebView2Environment>? _environment;

    public BrowserWorkspace(string dataFolder)
    {
        _dataFolder = dataFolder;
        _startupSlots = new SemaphoreSlim(3);
    }

    /// <summary>
    /// Creates the shared data folder before any view or profile deletion uses it. Views are
    /// added to <paramref name="host"/> later, by the sessions.
    /// </summary>
    public Task PrepareAsync(Grid host)
    {
        Directory.CreateDirectory(_dataFolder);
        return Task.CompletedTask;
    }

    public async Task InitializeAsync(WebViewElement view, Guid accountId)
    {
        await _startupSlots.WaitAsync();
        try
        {
            // The first caller starts creating the environment, and later callers await the same
            // task.
            _environment ??= CoreWebView2Environment.CreateAsync(userDataFolder: _dataFolder);
            var environment = await _environment;
            var options = environment.CreateCoreWebView2ControllerOptions();
            // The account ID in N format is 32 hex digits without hyphens, so each account gets a
            // separate profile.
            options.ProfileName = $"account-{accountId:N}";
            options.IsInPrivateModeEnabled = false;
            await view.EnsureCoreWebView2Async(environment, options);
        }
        finally
        {
            // A faulted or canceled creation task is dropped, so the next call tries again instead
            // of awaiting the stored failure.
            if (_environment is { IsFaulted: true } or { IsCanceled: true }) _environment = null;
            _startupSlots.Release();
        }
    }

    public async Task DeleteProfileAsync(Grid host, Guid accountId)
    {
        using var view = new WebViewElement
        {
            Visibility = Visibility.Hidden,
            Focusable = false,
        };
        host.Children.Add(view);
        try
        {
            await InitializeAsync(view, accountId);
            // Deleting needs a view started on that profile. The finally block removes the view
            // from the host even if deletion fails.
            view.CoreWebView2!.Profile.Delete();
        }
        finally
        {
            host.Children.Remove(view);
        }
    }
}
