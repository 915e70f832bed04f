/*
 * Drives LauncherWindow through its buttons and labels on the shared window thread from Helpers.
 * Each installer points either at an address with no listener or at a live stubs/update-server.
 * Open builds a window, shows it and pumps events until Check is enabled, which the tests take to
 * mean the start-up check has finished. The language tests read language.txt in the root folder,
 * the mutex test calls the private Main by reflection, and the play test searches /proc for the
 * started game and its working folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Helpers;

public class WindowTests {
    private static LauncherWindow Open(Uri server, string root) {
        LauncherWindow window = new LauncherWindow(new GameInstaller(server, root), root);
        window.Show();
        // Waits for Check to become enabled, so the start-up check has ended before any label is
        // read.
        Until(() => Find<Button>(window, "Check").Enabled);
        return window;
    }

    [Fact]
    public void StartShowsTheSplashAndTheSavedLanguage() {
        string root = Temp();
        // A saved de choice must win over the en-US UI culture that OnWindowThread sets.
        File.WriteAllText(Path.Combine(root, "language.txt"), "de");
        OnWindowThread(() => {
            using (LauncherWindow window = Open(NoServer(), root)) {
                Assert.NotNull(Find<PictureBox>(window, "Splash").Image);
                Assert.Equal("Bit City-Spielstarter", window.Text);
                Assert.Equal("Spiel nicht installiert", Find<Label>(window, "Version").Text);
                Assert.Equal("Bit City konnte nicht installiert werden.\nDer Update-Server ist derzeit nicht erreichbar.",
                    Find<Label>(window, "Status").Text.Replace("\r", ""));
                Assert.False(Find<Button>(window, "Play").Enabled);
            }
        });
    }

    [Fact]
    public void LanguageButtonsSwitchEveryTextAndAreRemembered() {
        string root = Temp(), saved = Path.Combine(root, "language.txt");
        OnWindowThread(() => {
            using (LauncherWindow window = Open(NoServer(), root)) {
                Assert.Equal("Bit City Launcher", window.Text);
                // The texts are asserted right after the click, with no wait in between.
                Find<Button>(window, "Deutsch").PerformClick();
                Assert.Equal(new[] { "Bit City-Spielstarter", "Sprache", "Nach Updates suchen", "Spielen",
                    "Spiel nicht installiert", "Bit City konnte nicht installiert werden." },
                    new[] { window.Text, Find<Label>(window, "Language").Text, Find<Button>(window, "Check").Text,
                        Find<Button>(window, "Play").Text, Find<Label>(window, "Version").Text,
                        Find<Label>(window, "Status").Text.Split('\n')[0].TrimEnd('\r') });
                // The English button keeps its English name while the window is in German.
                Assert.Equal("English", Find<Button>(window, "English").Text);
            }
            // Disposing the window leaves de saved, and the next window opens in German.
            Assert.Equal("de", File.ReadAllText(saved));
            using (LauncherWindow window = Open(NoServer(), root)) {
                Assert.Equal("Bit City-Spielstarter", window.Text);
                Find<Button>(window, "English").PerformClick();
                Assert.Equal("Check for updates", Find<Button>(window, "Check").Text);
            }
            Assert.Equal("en", File.ReadAllText(saved));
            // A saved file other than "en" or "de" falls back to the system language.
            File.WriteAllText(saved, "fr");
            // OnWindowThread sets en-US again at the start of each run, so this culture change
            // does not reach later tests.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            using (LauncherWindow window = Open(NoServer(), root)) {
                Assert.Equal("Bit City-Spielstarter", window.Text);
            }
        });
    }

    [Fact]
    public void MainReturnsWhileAnotherLauncherHoldsTheMutex() {
        bool first;
        // Holds the named mutex, so Main on another thread should find it taken and return.
        using (Mutex held = new Mutex(true, @"Local\BitCityLauncher", out first)) {
            Assert.True(first);
            MethodInfo main = typeof(LauncherWindow).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Thread second = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
            second.Start();
            // A true join within ten seconds shows that Main returned instead of running a window.
            Assert.True(second.Join(TimeSpan.FromSeconds(10)));
            held.ReleaseMutex();
        }
    }

    [Fact]
    public void PlayStartsTheInstalledGameAfterAFailedCheck() {
        string root = Temp(), running = Path.Combine(Temp(), "BitCity");
        // Disposed right after Open, so the start-up check succeeds and the later Check click
        // finds the server gone.
        UpdateServer server = new UpdateServer("1.0.0");
        OnWindowThread(() => {
            LauncherWindow window;
            Button check, play;
            try {
                window = Open(server.Address, root);
                check = Find<Button>(window, "Check");
                play = Find<Button>(window, "Play");
                Assert.Equal("Installed version 1.0.0", Find<Label>(window, "Version").Text);
                Assert.Equal("Bit City is up to date.", Find<Label>(window, "Status").Text);
            } finally {
                server.Dispose();
            }
            check.PerformClick();
            Until(() => check.Enabled);
            Assert.Equal("You can still play the installed version.\nThe update server is unavailable.",
                Find<Label>(window, "Status").Text.Replace("\r", ""));
            Assert.True(play.Enabled);

            // A native process named BitCity stands in for a game that is already running.
            File.Copy("/bin/sleep", running);
            using (Process game = Process.Start(running, "60")) {
                // Play is clicked while a process named BitCity runs. The launcher must refuse and
                // keep its window open.
                play.PerformClick();
                game.Kill();
                game.WaitForExit();
            }
            Assert.StartsWith("Bit City is already running.", Find<Label>(window, "Status").Text);
            Assert.False(window.IsDisposed);

            // With nothing running, Play starts the game and closes the launcher.
            play.PerformClick();
            Assert.True(window.IsDisposed);
            // The server is already down, so this installer is used only to read the installed
            // version's game path.
            GameInstaller installer = new GameInstaller(server.Address, root);
            string executable = installer.GamePath(installer.ReadInstalled());
            // Scans the numeric /proc entries for the one process whose command line contains the
            // game path. Single fails if none or several match.
            int started = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit))
                .Select(int.Parse).Single(pid => Read("/proc/" + pid + "/cmdline").Contains(executable));
            using (Process readlink = Process.Start(new ProcessStartInfo("readlink", "/proc/" + started + "/cwd") {
                UseShellExecute = false, RedirectStandardOutput = true })) {
                // The working folder of the started process must be the game's own folder.
                Assert.Equal(Path.GetDirectoryName(executable), readlink.StandardOutput.ReadToEnd().Trim());
            }
            // Kills the started game so that it does not outlive the test.
            Process.GetProcessById(started).Kill();
        });
    }

    private static string Read(string path) {
        // Processes can exit or be unreadable during the scan. Such entries read as empty and
        // never match.
        try { return File.ReadAllText(path); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
    }
}
