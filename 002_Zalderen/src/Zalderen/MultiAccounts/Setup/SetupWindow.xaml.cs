/*
 * Runs an installer window that also holds a clickable product demo. The constructor sizes the
 * window to the screen, prefills the folder from any existing install and wires a timer that moves
 * to the next demo tab every six seconds. Demo handlers fill the sample chat, translation, reply
 * and popup panels, and any user action in them stops that tour. Installing runs
 * InstallEngine.Install on a worker thread with progress shown in the window. The _installing and
 * _installedPath fields decide which controls are enabled and whether the main button installs or
 * opens the app. When started with "--update-from" and a process id, it first waits for that
 * process to exit, then installs over the existing folder and launches the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Zalderen.MultiAccounts.Setup
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// One text per demo tab, looked up by DemoTabs.SelectedIndex, so its order and length must
        /// match the tabs; the tour's wrap-around also uses this length.
        /// </summary>
        private static readonly string[] DemoDescriptions =
        {
            "Keep accounts separate or view them together. Pick a chat to open it in its original account.",
            "Translate incoming chats locally after the model download. Review a translated reply before sending, including Thai.",
            "Set an account-wide reply or give a contact their own reply. Choose to respond every time or once per contact.",
            "The latest message stays visible until you act. Open message returns you to the conversation. The app can run in the Windows tray."
        };

        /// <summary>
        /// Rows for the sample chat list; the filter matches Messenger against the literal strings
        /// "WhatsApp" and "Telegram", and OpenSampleMessage selects entry 1 by position.
        /// </summary>
        private static readonly SampleChat[] Chats =
        {
            new SampleChat(
                "Maya", "WhatsApp",
                "Can you send the final draft today?", "#DCEEDA"),
            new SampleChat(
                "Rina", "Telegram",
                "Are we still meeting on Friday?", "#DCEBF8"),
            new SampleChat(
                "Narin", "WhatsApp",
                "Thanks! I’ll check it this afternoon.", "#F4E9D6"),
            new SampleChat(
                "Leo", "Telegram",
                "The new files are ready for review.", "#DFE7F5")
        };

        private const string ThaiDraft = "พรุ่งนี้ช่วงบ่ายสะดวกค่ะ";

        private readonly DispatcherTimer _tour = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6)
        };
        /// <summary>
        /// True only while the timer changes the tab, so ChangeDemo can tell automatic changes from
        /// user ones.
        /// </summary>
        private bool _rotatingDemo;
        private bool _installing;
        private string _installedPath;
        private int _sampleReplyCount;

        public SetupWindow()
        {
            InitializeComponent();
            var workArea = SystemParameters.WorkArea;
            // The window is kept 24 pixels smaller than the work area but never below its minimum;
            // for example Width 1100 on a 1000-wide area gives min(1100, 976) = 976, then
            // max(MinWidth, 976).
            Width = Math.Max(MinWidth, Math.Min(Width, workArea.Width - 24));
            Height = Math.Max(MinHeight, Math.Min(Height, workArea.Height - 24));
            var existing = InstallEngine.InstalledLocation;
            InstallPath.Text = existing ?? InstallEngine.DefaultDirectory;
            DesktopShortcut.IsChecked = existing != null &&
                InstallEngine.WasDesktopShortcutInstalled(existing);
            VersionText.Text =
                $"Version {InstallEngine.VersionLabel}   ·   Windows x64";
            DemoAccountFilter.SelectedIndex = 0;
            DemoTabs.SelectedIndex = 0;
            UpdateConversations();
            UpdateDemoText();
            _tour.Tick += (_, _) =>
            {
                _rotatingDemo = true;
                try
                {
                    // Wraps past the last tab; with four descriptions, index 3 becomes (3 + 1) % 4
                    // = 0.
                    DemoTabs.SelectedIndex =
                        (DemoTabs.SelectedIndex + 1) % DemoDescriptions.Length;
                }
                finally
                {
                    _rotatingDemo = false;
                }
            };
            Closed += (_, _) => _tour.Stop();
            var args = Environment.GetCommandLineArgs();
            // Update mode needs an existing install and exactly the executable path plus two
            // arguments with a positive id; any other command line opens normal setup.
            if (existing != null && args.Length == 3 &&
                args[1] == "--update-from" && int.TryParse(args[2], out var processId) &&
                processId > 0)
            {
                // Deferred to Loaded so the window is on screen before the wait and reinstall
                // begin.
                Loaded += async (_, _) =>
                    await InstallUpdateAsync(processId, existing);
            }
        }

        private void ChangeDemo(
            object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from the chat list and combo
            // boxes inside the tabs, so only changes raised by DemoTabs itself are handled.
            if (!ReferenceEquals(e.Source, DemoTabs)) return;
            // A tab picked by the user ends the automatic tour; a timer-driven change leaves it
            // running.
            if (!_rotatingDemo) _tour.Stop();
            UpdateDemoText();
            if (DemoTabs.SelectedContent is
                    FrameworkElement element &&
                SystemParameters.ClientAreaAnimation)
            {
                element.BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation(
                        0.60, 1,
                        TimeSpan.FromMilliseconds(180)),
                    HandoffBehavior.SnapshotAndReplace);
            }
        }

        private void UpdateDemoText()
        {
            // The null check covers calls made before the named elements are assigned, such as
            // selection changes raised while InitializeComponent runs.
            if (DemoDescription != null &&
                DemoTabs.SelectedIndex >= 0)
                DemoDescription.Text =
                    DemoDescriptions[DemoTabs.SelectedIndex];
        }

        private void FilterChats(
            object sender, SelectionChangedEventArgs e) =>
            UpdateConversations();

        private void UpdateConversations()
        {
            if (SampleChats == null || DemoAccountFilter == null) return;
            var selectedMessenger = DemoAccountFilter.SelectedIndex;
            // Index 0, or -1 when nothing is selected, shows every chat; 1 keeps WhatsApp chats
            // and any other index keeps Telegram ones, so index 2 lists Rina and Leo.
            var chats = selectedMessenger == 0 || selectedMessenger == -1
                ? Chats
                : Chats.Where(chat =>
                    chat.Messenger ==
                    (selectedMessenger == 1 ? "WhatsApp" : "Telegram"));
            SampleChats.ItemsSource = chats;
            // Selecting the first row raises SelectConversation, which refills the conversation
            // pane for the new list.
            SampleChats.SelectedIndex = 0;
        }

        private void SelectConversation(
            object sender, SelectionChangedEventArgs e)
        {
            if (!(SampleChats.SelectedItem is SampleChat chat) ||
                DemoChatTitle == null)
                return;
            DemoChatTitle.Text = chat.Name;
            DemoChatService.Text =
                $"{chat.Messenger} · Sample conversation";
            DemoChatMessage.Text = chat.Message;
            // Every selection resets the bubble to the same fixed colour, whichever chat is
            // chosen.
            DemoMessageBubble.Background =
                new SolidColorBrush(Color.FromRgb(233, 245, 236));
        }

        private void PreviewThai(object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            TranslationPreview.Text = ThaiDraft;
            TranslationPreview.Visibility = Visibility.Visible;
            UseTranslationButton.IsEnabled = true;
        }

        private void UseTranslation(object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            SampleDraft.Text = ThaiDraft;
            TranslationPreview.Visibility = Visibility.Collapsed;
            UseTranslationButton.IsEnabled = false;
        }

        private void ResetReplyDemo(
            object sender, SelectionChangedEventArgs e)
        {
            _sampleReplyCount = 0;
            if (ReplyDemoStatus != null) ReplyDemoStatus.Text = "";
        }

        private void SimulateIncomingMessage(
            object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            // With the second frequency option, only the first simulated message since the last
            // option change counts as a reply; later ones only show the notice.
            if (DemoFrequency.SelectedIndex == 1 && _sampleReplyCount > 0)
            {
                ReplyDemoStatus.Text =
                    "This contact already received the automatic reply.";
                return;
            }

            _sampleReplyCount++;
            // The count picks the wording: 1 gives "one automatic reply", 3 gives "3 automatic
            // replies".
            ReplyDemoStatus.Text = _sampleReplyCount == 1
                ? "This demo sent one automatic reply."
                : $"This demo sent {_sampleReplyCount} automatic replies.";
        }

        private void ShowSamplePopup(object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            SamplePopup.Visibility = Visibility.Visible;
        }

        private void CloseSamplePopup(object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            SamplePopup.Visibility = Visibility.Collapsed;
        }

        private void OpenSampleMessage(
            object sender, RoutedEventArgs e)
        {
            _tour.Stop();
            SamplePopup.Visibility = Visibility.Collapsed;
            // Order matters: resetting the filter to index 0 rebuilds the full list and selects
            // row 0, so Chats[1] can only be selected afterwards, even if a filter had hidden it.
            DemoTabs.SelectedItem = InboxDemo;
            DemoAccountFilter.SelectedIndex = 0;
            SampleChats.SelectedItem = Chats[1];
            // Applied after the selection because SelectConversation, raised by the line above,
            // resets the bubble colour.
            DemoMessageBubble.Background =
                new SolidColorBrush(Color.FromRgb(214, 240, 222));
        }

        private void BrowseFolder(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the typed folder only when that folder exists.
            using (var dialog = new FolderBrowserDialog
            {
                Description =
                    "Choose the folder where ZALDEREN Multi Accounts should be installed.",
                SelectedPath = Directory.Exists(InstallPath.Text)
                    ? InstallPath.Text : "",
                ShowNewFolderButton = true
            })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var selected = dialog.SelectedPath;
                    try
                    {
                        // A non-empty folder without zalderen-install.ini gets a subfolder, so
                        // files never land among unrelated ones. For example, a populated C:\Tools
                        // becomes C:\Tools\ZALDEREN Multi Accounts. An empty folder, or one
                        // holding the marker, is used as is.
                        InstallPath.Text =
                            Directory.EnumerateFileSystemEntries(selected).Any() &&
                            !File.Exists(Path.Combine(selected, InstallEngine.Marker))
                            ? Path.Combine(selected, InstallEngine.Product)
                            : selected;
                    }
                    catch (Exception ex) when (
                        ex is IOException || ex is UnauthorizedAccessException ||
                        ex is System.Security.SecurityException)
                    {
                        // When the folder cannot be listed, the choice is used as is instead of
                        // adding a subfolder.
                        InstallPath.Text = selected;
                    }
                }
            }
        }

        private async void InstallClick(object sender, RoutedEventArgs e)
        {
            // After a successful install the same button reads "Open app", so a second click
            // launches instead of reinstalling.
            if (_installedPath != null)
            {
                LaunchInstalledApp();
                return;
            }
            await InstallAsync(
                InstallPath.Text,
                DesktopShortcut.IsChecked == true);
        }

        private async Task InstallUpdateAsync(
            int processId, string directory)
        {
            // Ignored when an install is running or already finished, so the update path cannot
            // start twice.
            if (_installing || _installedPath != null) return;
            ToggleInstalling(true);
            SetupHeading.Text = "Updating ZALDEREN Multi Accounts";
            ProgressPanel.Visibility = Visibility.Visible;
            SetupStatus.Text = "Waiting for your workspace to close…";
            try
            {
                // The wait runs on a worker thread so the window keeps responding for up to 30
                // seconds.
                if (!await Task.Run(() =>
                {
                    Process current;
                    try
                    {
                        current = Process.GetProcessById(processId);
                    }
                    catch (ArgumentException)
                    {
                        return true; // The workspace already closed.
                    }
                    using (current)
                    {
                        // True when the process has exited, or when its main module is the app
                        // file inside the target folder and it exits within 30 seconds; any other
                        // executable under that id, or a timeout, gives false and the error below.
                        return current.HasExited ||
                            string.Equals(
                                current.MainModule?.FileName,
                                Path.Combine(directory, InstallEngine.AppFile),
                                StringComparison.OrdinalIgnoreCase) &&
                                current.WaitForExit(30_000);
                    }
                })) throw new IOException(
                    "Exit ZALDEREN Multi Accounts from the Windows notification area, " +
                    "then retry the update.");
            }
            catch (Exception ex) when (
                ex is IOException || ex is InvalidOperationException ||
                ex is System.ComponentModel.Win32Exception)
            {
                ShowInstallError(ex.Message);
                return;
            }
            finally
            {
                // Must clear _installing before InstallAsync, which returns at once while that
                // flag is set.
                ToggleInstalling(false);
            }

            await InstallAsync(directory, DesktopShortcut.IsChecked == true);
            // Only a successful install sets _installedPath, so a failed update leaves the error
            // shown instead of launching.
            if (_installedPath != null) LaunchInstalledApp();
        }

        private async Task InstallAsync(string directory, bool shortcut)
        {
            if (_installing) return;
            // Progress is created on the UI thread, so its callbacks run there; reports delivered
            // after the install ended are dropped by the _installing check.
            var progress = new Progress<(int Percent, string Message)>(
                update =>
                {
                    if (!_installing) return;
                    InstallProgress.Value = update.Percent;
                    SetupStatus.Text = update.Message;
                });

            ToggleInstalling(true);
            SetupError.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            InstallProgress.Value = 0;
            SetupStatus.Text = "Starting setup…";
            // The demo tour runs while files are copied and stops in the finally block on success
            // or failure.
            _tour.Start();

            try
            {
                await Task.Run(() =>
                    new InstallEngine().Install(directory, shortcut, progress));
                // The location recorded by InstallEngine wins; otherwise the typed folder is made
                // absolute.
                _installedPath = InstallEngine.InstalledLocation ??
                    Path.GetFullPath(directory);
                SetupHeading.Text = "Setup complete";
                InstallProgress.Value = 100;
                SetupStatus.Text = "Ready to open from the Start menu.";
                InstallButton.Content = "Open app";
                CloseButton.Content = "Close";
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException ||
                ex is InvalidOperationException || ex is ArgumentException ||
                ex is COMException ||
                ex is System.ComponentModel.Win32Exception)
            {
                // Only the listed exception types become an in-window error; the window stays open
                // with a Retry install button.
                ShowInstallError(ex.Message);
            }
            finally
            {
                _tour.Stop();
                ToggleInstalling(false);
            }
        }

        private void ShowInstallError(string message)
        {
            SetupStatus.Text = "Setup paused";
            SetupError.Text = message;
            SetupError.Visibility = Visibility.Visible;
            InstallButton.Content = "Retry install";
        }

        private void ToggleInstalling(bool installing)
        {
            _installing = installing;
            // Install and Close are locked only while installing, and the folder and shortcut
            // controls stay locked for good once _installedPath is set.
            InstallButton.IsEnabled = CloseButton.IsEnabled = !installing;
            InstallPath.IsEnabled = BrowseFolderButton.IsEnabled =
                DesktopShortcut.IsEnabled = !installing && _installedPath == null;
        }

        private void LaunchInstalledApp()
        {
            // Any running process named RelayDesk blocks the launch; the handles are disposed at
            // once since only the count is needed.
            var running = Process.GetProcessesByName("RelayDesk");
            foreach (var process in running) process.Dispose();
            if (running.Length > 0)
            {
                SetupError.Text =
                    "ZALDEREN Multi Accounts is already running. Exit it from the " +
                    "icon by the Windows clock, then open the installed copy from Start.";
                SetupError.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                var startInfo = new ProcessStartInfo(
                    Path.Combine(_installedPath, InstallEngine.AppFile))
                {
                    WorkingDirectory = _installedPath,
                    UseShellExecute = true
                };
                // The window closes only after the app starts; a start failure leaves it open with
                // the message shown.
                Process.Start(startInfo)?.Dispose();
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                SetupError.Text = ex.Message;
                SetupError.Visibility = Visibility.Visible;
            }
        }

        private void OpenWebsite(object sender, RoutedEventArgs e)
        {
            try
            {
                var startInfo = new ProcessStartInfo("https://www.vendor.example/")
                {
                    UseShellExecute = true
                };
                // A failure to open the browser is ignored, leaving the window unchanged.
                Process.Start(startInfo)?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        private void CloseSetup(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(
            System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing is refused while an install or update runs, whether from the title bar or
            // from code.
            if (_installing) e.Cancel = true;
        }

        /// <summary>
        /// Immutable row for the demo chat list, bound as ItemsSource; Initials takes the first
        /// character of Name.
        /// </summary>
        private sealed class SampleChat
        {
            public SampleChat(
                string name, string messenger,
                string message, string tint)
            {
                Name = name;
                Messenger = messenger;
                Message = message;
                Tint = tint;
            }

            public string Name { get; }
            public string Messenger { get; }
            public string Message { get; }
            public string Tint { get; }
            public string Initials => Name.Substring(0, 1);
        }
    }
}
