using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One Windows Forms driver serves the whole test process, so windows and servers are used one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers {
    internal static string Temp() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bitcity-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>An address on 127.0.0.1 where no server listens.</summary>
    internal static Uri NoServer() {
        return new Uri("http://127.0.0.1:" + FreePort() + "/");
    }

    internal static int FreePort() {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static readonly BlockingCollection<Action> windowWork = StartWindowThread();

    /// <summary>
    /// Mono's Windows Forms posts every await's continuation to the thread that first made a
    /// control, so all window tests run on one thread of their own.
    /// </summary>
    private static BlockingCollection<Action> StartWindowThread() {
        BlockingCollection<Action> work = new BlockingCollection<Action>();
        Thread thread = new Thread(() => { foreach (Action body in work.GetConsumingEnumerable()) body(); });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    internal static void OnWindowThread(Action body) {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim()) {
            windowWork.Add(() => {
                try {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    body();
                } catch (Exception error) { failure = error; } finally { done.Set(); }
            });
            done.Wait();
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static void Until(Func<bool> done) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Timed out waiting for the window.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static T Find<T>(Control window, string name) where T : Control {
        return (T)window.Controls.Find(name, true).Single();
    }
}

/// <summary>stubs/update-server, started on a free port of 127.0.0.1 and stopped on Dispose.</summary>
sealed class UpdateServer : IDisposable {
    private readonly Process process;
    internal readonly Uri Address;
    internal readonly string Folder;

    internal UpdateServer(string version) {
        string script = Path.Combine("stubs", "update-server"), project = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(project, script))) project = Path.GetDirectoryName(project);
        process = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(project, script) + "\" " + version + " " + Helpers.FreePort()) {
            UseShellExecute = false, RedirectStandardOutput = true
        });
        // The server prints one line once it listens: "Serving Bit City V from FOLDER on ADDRESS".
        Match started = Regex.Match(process.StandardOutput.ReadLine() ?? "", " from (.+) on (.+)$");
        Assert.True(started.Success, "stubs/update-server did not start.");
        Folder = started.Groups[1].Value;
        Address = new Uri(started.Groups[2].Value);
    }

    public void Dispose() {
        process.Kill();
        process.WaitForExit();
    }
}
