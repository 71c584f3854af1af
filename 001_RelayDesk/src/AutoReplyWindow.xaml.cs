/*
 * Edits auto-reply settings in a dialog, either for an account or, when a contact name is given,
 * for one contact. The constructor loads an AutoReplyOptions into the controls, Options builds a
 * new value back from them, and the save handler checks that value before closing with a true
 * result.
 */
using RelayDesk.Models;

namespace RelayDesk;

public partial class AutoReplyWindow
{
    internal AutoReplyWindow(string accountName, AutoReplyOptions options, string? contactName = null)
    {
        InitializeComponent();
        AccountName.Text = accountName;
        EnabledCheck.IsChecked = options.Enabled;
        // Picker index 1 stands for OncePerContact; any other mode shows index 0, EveryMessage.
        FrequencyPicker.SelectedIndex = options.Mode == AutoReplyMode.OncePerContact ? 1 : 0;
        MessageInput.MaxLength = AutoReplyOptions.MaxMessageLength;
        MessageInput.Text = options.Message;
        if (contactName is not null)
        {
            Title = "Contact auto-reply";
            Heading.Text = Title;
            ContactName.Text = contactName;
            ContactName.Visibility = System.Windows.Visibility.Visible;
            // Hiding the frequency editor is what makes Options report EveryMessage in contact
            // mode.
            FrequencyEditor.Visibility = System.Windows.Visibility.Collapsed;
            ReplyHint.Text = "Sends this message in the contact’s language after each new message while the app is running. When disabled, the account’s auto-reply setting applies.";
        }
    }

    /// <summary>
    /// Contact mode collapses the frequency editor, so the result is then always
    /// AutoReplyMode.EveryMessage, whatever the picker holds.
    /// </summary>
    internal AutoReplyOptions Options => new(
        EnabledCheck.IsChecked == true,
        FrequencyEditor.Visibility == System.Windows.Visibility.Visible && FrequencyPicker.SelectedIndex == 1
            ? AutoReplyMode.OncePerContact
            : AutoReplyMode.EveryMessage,
        MessageInput.Text.Trim());

    private void SaveClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var options = Options;
        // Only an enabled but unconfigured setting blocks saving; a disabled one saves even with
        // an empty message.
        if (options.Enabled && !options.IsConfigured)
        {
            ErrorText.Text = "Enter the message to send.";
            MessageInput.Focus();
            return;
        }
        // Setting DialogResult to true closes the modal dialog and reports success to its caller.
        DialogResult = true;
    }
}
