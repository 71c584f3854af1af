/*
 * Collects a trimmed account name, and optionally a messaging platform, in a modal window. The
 * constructor fills the labels and the name box, shows the platform picker only when asked, and
 * sets focus once the window has loaded. CommitClick checks the name, including against the
 * caller's nameInUse callback, before closing with a true result. Callers then read AccountName
 * and Platform.
 */
using System;
using System.Linq;
using System.Windows;
using RelayDesk.Models;

namespace RelayDesk;

/// <summary>Add or rename an account, optionally choosing its messaging platform.</summary>
public partial class AccountDialog : Window
{
    /// <summary>
    /// Supplied by the caller and given the trimmed name; returning true blocks the commit.
    /// </summary>
    private readonly Func<string, bool> _nameInUse;

    internal AccountDialog(string title, string hint, string commitLabel, string name,
                           Func<string, bool> nameInUse, bool choosePlatform = false)
    {
        _nameInUse = nameInUse;
        InitializeComponent();
        Title = title;
        DialogHeading.Text = title;
        DialogHint.Text = hint;
        CommitButton.Content = commitLabel;
        AccountNameInput.Text = name;
        if (choosePlatform)
        {
            PlatformFields.Visibility = Visibility.Visible;
            PlatformPicker.ItemsSource = Enum.GetValues<MessagingPlatform>();
            PlatformPicker.SelectedItem = MessagingPlatform.WhatsApp;
        }
        // Focus waits for Loaded so the controls can take it; the name is preselected so typing
        // replaces it.
        Loaded += (_, _) =>
        {
            if (choosePlatform) PlatformPicker.Focus();
            else { AccountNameInput.Focus(); AccountNameInput.SelectAll(); }
        };
    }

    internal string AccountName => AccountNameInput.Text.Trim();
    /// <summary>
    /// Falls back to the default platform when the picker stays hidden or nothing is selected, so
    /// callers always get a value.
    /// </summary>
    internal MessagingPlatform Platform => PlatformPicker.SelectedItem is MessagingPlatform p
        ? p : MessagingPlatform.WhatsApp;

    private void CommitClick(object sender, RoutedEventArgs e)
    {
        // A whitespace-only name trims to length zero and is rejected here, as is any name holding
        // control characters such as a tab.
        if (AccountName.Length == 0 || AccountName.Any(char.IsControl)) { ShowError("Enter an account name."); return; }
        if (_nameInUse(AccountName)) { ShowError("An account already uses this name."); return; }
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        DialogError.Text = message;
        DialogError.Visibility = Visibility.Visible;
        AccountNameInput.Focus();
        AccountNameInput.SelectAll();
    }
}
