/*
 * Hosts the launcher's window and its entry point. Main lets only one launcher run per session
 * through a named mutex, builds a GameInstaller for the update server and runs the form. When the
 * window is shown, and whenever Check is pressed, an update runs on a worker thread while progress
 * reports come back on the UI thread. The outcome decides which installation, if any, Play can
 * start. All visible text is rebuilt by RefreshText from the chosen language and the status
 * fields, so both SetStatus and a language change go through it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherWindow : Form {
    [STAThread]
    private static void Main() {
        bool first;
        // The mutex stays owned until the using block ends, which is after Application.Run
        // returns. A second launcher started meanwhile sees first == false and exits at once.
        using (new Mutex(true, @"Local\BitCityLauncher", out first)) {
            if (!first) {
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            string settingsRoot = Path.Combine(local, "Bit City Launcher");
            GameInstaller installer = new GameInstaller(
                new Uri(Environment.GetEnvironmentVariable("BITCITY_UPDATE_SERVER") ??
                    "https://updates.example/windows/"), settingsRoot);
            Application.Run(new LauncherWindow(installer, settingsRoot));
        }
    }

    private readonly GameInstaller installer;
    private readonly string settingsRoot;
    private readonly Label languageLabel;
    private readonly Label status;
    private readonly Label version;
    private readonly ProgressBar progress;
    private readonly Button play;
    private readonly Button check;
    private readonly Button english;
    private readonly Button german;
    /// <summary>
    /// Language code used for every lookup through Copy; the buttons only ever set "en" or "de".
    /// </summary>
    private string language;
    /// <summary>
    /// The status line is this key, filled with updateVersion, plus detail on a second line when it
    /// is set.
    /// </summary>
    private LauncherText statusKey = LauncherText.Checking;
    private LauncherText? detail;
    private string updateVersion;
    /// <summary>
    /// Null means nothing is installed: the version label says so and Play stays disabled.
    /// </summary>
    private GameInstaller.Installation installation;

    internal LauncherWindow(GameInstaller installer, string settingsRoot) {
        this.installer = installer;
        this.settingsRoot = settingsRoot;
        language = LauncherLanguage.Read(settingsRoot, CultureInfo.CurrentUICulture);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(664, 621);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = LauncherLayout.Background;
        ForeColor = LauncherLayout.Ink;
        check = LauncherLayout.Button("Check", 190);
        play = LauncherLayout.Button("Play", 126);
        progress = new ProgressBar {
            Name = "UpdateProgress",
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            Margin = Padding.Empty
        };
        version = LauncherLayout.Label("Version", LauncherLayout.Muted);
        status = LauncherLayout.Label("Status", LauncherLayout.Ink);
        languageLabel = LauncherLayout.Label("Language", LauncherLayout.Muted);
        english = LauncherLayout.Button("English", 74);
        german = LauncherLayout.Button("Deutsch", 74);
        // The language buttons show their own Name, and RefreshText never changes it, so each
        // stays readable in either language.
        english.Text = english.Name;
        german.Text = german.Name;
        Controls.Add(LauncherLayout.Build(
            languageLabel, english, german, version, status, progress, check, play));
        AcceptButton = play;
        // Both buttons stay disabled until the first update check triggered by Shown has finished.
        check.Enabled = play.Enabled = false;
        english.Click += delegate { ChooseLanguage("en"); };
        german.Click += delegate { ChooseLanguage("de"); };
        check.Click += async delegate { await CheckForUpdates(); };
        play.Click += delegate { Play(); };
        Shown += async delegate { await CheckForUpdates(); };
        RefreshText();
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        Rectangle area = Screen.FromControl(this).WorkingArea;
        // Keeps the window inside the screen's working area with an 8-pixel margin on each side.
        // For example, a 600-pixel-tall working area caps the height at 584, and the window is
        // then centred in that area.
        Size = new Size(Math.Min(Width, area.Width - 16), Math.Min(Height, area.Height - 16));
        Location = new Point(area.Left + (area.Width - Width) / 2,
            area.Top + (area.Height - Height) / 2);
    }

    private void ChooseLanguage(string next) {
        // The new language is applied before it is saved. If saving fails, a warning is shown but
        // the choice still holds for this session.
        language = next;
        RefreshText();
        if (!LauncherLanguage.Remember(settingsRoot, language)) {
            MessageBox.Show(this, Copy(LauncherText.SaveLanguageFailed), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string Copy(LauncherText key, string value = null) {
        return LauncherLanguage.Text(language, key, value);
    }

    private void RefreshText() {
        Text = Copy(LauncherText.Title);
        languageLabel.Text = Copy(LauncherText.Language);
        check.Text = Copy(LauncherText.Check);
        play.Text = Copy(LauncherText.Play);
        LauncherLayout.SelectLanguage(english, language == "en");
        LauncherLayout.SelectLanguage(german, language == "de");
        version.Text = installation == null
            ? Copy(LauncherText.NotInstalled)
            : Copy(LauncherText.Installed, installation.Version);
        status.Text = Copy(statusKey, updateVersion);
        // A failure reason is added under the main status, for example the install-failed text
        // followed by the network-problem text.
        if (detail.HasValue)
            status.Text += Environment.NewLine + Copy(detail.Value);
        // Keeps the accessible name in step with the visible text so screen readers announce the
        // current status.
        status.AccessibleName = status.Text;
    }

    private void SetStatus(
        LauncherText key, string version = null, LauncherText? reason = null) {
        statusKey = key;
        updateVersion = version;
        detail = reason;
        RefreshText();
    }

    private async Task CheckForUpdates() {
        check.Enabled = play.Enabled = false;
        SetStatus(LauncherText.Checking);
        SetProgress(-1);
        IProgress<GameInstaller.UpdateProgress> report =
            new Progress<GameInstaller.UpdateProgress>(ReportUpdate);
        Tuple<GameInstaller.Installation, LauncherText?> result;
        try {
            result = await Task.Run(() => TryUpdate(report.Report));
            // The window may have been closed while the update ran; touching its controls then
            // would fail.
            if (IsDisposed) {
                return;
            }
            installation = result.Item1;
            if (result.Item2 == null) {
                SetStatus(LauncherText.Current);
            } else {
                // A failed update that still leaves an older installation reports
                // UpdateUnavailable and lets Play run it. With no installation at all, it reports
                // InstallFailed.
                SetStatus(installation == null
                        ? LauncherText.InstallFailed
                        : LauncherText.UpdateUnavailable,
                    null, result.Item2);
            }
        } finally {
            // Runs even when the update throws, so Check is enabled again afterwards.
            if (!IsDisposed) {
                progress.Visible = false;
                check.Enabled = true;
                play.Enabled = installation != null;
            }
        }
    }

    private Tuple<GameInstaller.Installation, LauncherText?> TryUpdate(
        Action<GameInstaller.UpdateProgress> report) {
        try {
            return Tuple.Create(installer.Update(report), (LauncherText?)null);
        } catch (Exception error) {
            // Only errors that GameInstaller classifies as update errors are turned into a status.
            // For those, whatever is already installed is read so it can still be played. Any
            // other exception is rethrown to CheckForUpdates.
            if (!GameInstaller.IsUpdateError(error)) {
                throw;
            }
            return Tuple.Create(installer.ReadInstalled(),
                (LauncherText?)LauncherLanguage.Explain(error));
        }
    }

    private void ReportUpdate(GameInstaller.UpdateProgress update) {
        if (IsDisposed) {
            return;
        }
        // Every phase other than Downloading is shown as Installing, together with the version
        // being fetched.
        SetStatus(update.Phase == GameInstaller.UpdatePhase.Downloading
                ? LauncherText.Downloading
                : LauncherText.Installing,
            update.Version);
        SetProgress(update.Percent);
    }

    private void SetProgress(int percent) {
        progress.Visible = true;
        // A negative percent shows the animated marquee because the size is unknown; zero or more
        // switches to a filled bar at that value.
        progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (percent >= 0) {
            progress.Value = percent;
        }
    }

    private void Play() {
        try {
            Process[] running = Process.GetProcessesByName("BitCity");
            // Only the count of matching processes is needed, so each handle is released straight
            // away.
            foreach (Process process in running) {
                process.Dispose();
            }
            if (running.Length != 0) {
                SetStatus(LauncherText.AlreadyRunning);
                return;
            }
            string executable = installer.GamePath(installation);
            ProcessStartInfo start = new ProcessStartInfo(executable);
            start.WorkingDirectory = Path.GetDirectoryName(executable);
            // The game is started directly, not through the shell, with its own folder as the
            // working directory.
            start.UseShellExecute = false;
            // The Process object is disposed at once; the launcher does not wait for the game and
            // closes after starting it.
            using (Process.Start(start)) {
            }
            Close();
        } catch (Win32Exception) {
            SetStatus(LauncherText.StartFailed);
        }
    }
}
