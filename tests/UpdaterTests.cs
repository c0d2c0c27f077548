using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Core;
using Xunit;

namespace GMacro.Tests;

public class UpdaterTests : IDisposable
{
    // The updater runs in this test process: Application.ExecutablePath names this test program.
    private const string TestExe = "GMacro.Tests.exe";
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"gmacro-tests-{Guid.NewGuid():N}")).FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("0.9", " 1.0 ", false)]
    [InlineData("beta", "BETA", false)]
    [InlineData("beta", "1.0", true)]
    public void IsNewerVersionComparesVersionsElseText(string latest, string current, bool newer) =>
        Assert.Equal(newer, Updater.IsNewerVersion(latest, current));

    [Fact]
    public void RefusesAPlainUrlAWrongChecksumAndAPackageWithoutExe() => SessionTests.OnUiThread(() =>
    {
        Assert.Equal("The update download URL is invalid.", Pump(Updater.DownloadAndStartAsync(null, "http://localhost/update.zip", null, "9.0")));
        using var server = new Server(_root);
        var url = server.Add("update.zip", new() { ["GMacro.exe"] = "new" });
        Assert.Equal("The downloaded update could not be verified.", Pump(Updater.DownloadAndStartAsync(null, url, "00", "9.0")));
        url = server.Add("docs.zip", new() { ["readme.txt"] = "new" });
        Assert.Equal("The downloaded update did not contain a valid executable.", Pump(Updater.DownloadAndStartAsync(null, url, null, "9.0")));
    });

    [Fact]
    public void UpdateReplacesTheFilesKeepsConfigAndStartsTheNewExecutable() => SessionTests.OnUiThread(() =>
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        File.WriteAllText(Path.Combine(target, TestExe), "old");
        File.WriteAllText(Path.Combine(target, "config.json"), "mine");

        var started = Install(target, new() { ["GMacro.exe"] = "new", ["config.json"] = "default" });

        Assert.Equal(["GMacro.exe"], started);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "GMacro.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "config.json")));
        Assert.False(File.Exists(Path.Combine(target, TestExe)), "the previous version's executable stayed");
    });

    [Fact]
    public void FailedCopyRestoresConfigAndRestartsTheOldExecutable() => SessionTests.OnUiThread(() =>
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        File.WriteAllText(Path.Combine(target, TestExe), "old");
        File.WriteAllText(Path.Combine(target, "config.json"), "mine");
        Directory.CreateDirectory(Path.Combine(target, "data.txt"));

        var started = Install(target, new() { [TestExe] = "new", ["config.json"] = "default", ["data.txt"] = "new" });

        Assert.Equal([TestExe], started);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "config.json")));
    });

    // Downloads the package through the updater with a powershell.exe on PATH that only notes the
    // script, then runs that script with pwsh against the given folder, not this test's own; its
    // Start-Process notes what it would start.
    private string[] Install(string target, Dictionary<string, string> package)
    {
        var fake = Directory.CreateDirectory(Path.Combine(_root, "fake")).FullName;
        var noted = Path.Combine(fake, "script.txt");
        File.WriteAllText(Path.Combine(fake, "powershell.exe"), "#!/bin/sh\necho \"$5\" > \"$(dirname \"$0\")/script.txt\"\n");
        Run("chmod", $"+x \"{fake}/powershell.exe\"");
        Environment.SetEnvironmentVariable("PATH", fake + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using (var server = new Server(_root))
            Assert.Null(Pump(Updater.DownloadAndStartAsync(null, server.Add("update.zip", package), null, "9.0")));
        for (var i = 0; i < 100 && !File.Exists(noted); i++) Thread.Sleep(100);

        var script = File.ReadAllText(noted).Trim();
        var exited = Run("true", "");
        var text = Regex.Replace(File.ReadAllText(script), @"(?m)^\$target = '.*'", _ => $"$target = '{target}'");
        File.WriteAllText(script, Regex.Replace(text, @"(?m)^\$ParentPid = '\d+'", _ => $"$ParentPid = '{exited}'"));
        var started = Path.Combine(_root, "started.txt");
        var pwsh = new ProcessStartInfo("pwsh", "-NoProfile -Command \"function Start-Process($FilePath) { Add-Content $env:STARTED $FilePath }; & $env:SCRIPT\"")
        {
            UseShellExecute = false,
            WorkingDirectory = _root
        };
        pwsh.EnvironmentVariables["STARTED"] = started;
        pwsh.EnvironmentVariables["SCRIPT"] = script;
        using (var process = Process.Start(pwsh)!) Assert.True(process.WaitForExit(90_000));
        return File.Exists(started) ? File.ReadAllLines(started) : [];
    }

    // The updater's awaits come back to the thread that made its window, as in the program.
    private static T Pump<T>(Task<T> task)
    {
        for (var until = DateTime.Now.AddMinutes(2); !task.IsCompleted; Application.DoEvents())
            Assert.True(DateTime.Now < until, "the update did not finish");
        return task.Result;
    }

    private static int Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.Id;
    }

    // stubs/https-server.py serving a folder of package zips, each holding one folder with a non-ASCII
    // name, so that the install script's paths are not ASCII, as under a user folder such as C:\Users\Jürgen.
    private sealed class Server : IDisposable
    {
        private readonly string _www;
        private readonly Process _process;
        private readonly string _url;

        public Server(string root)
        {
            _www = Directory.CreateDirectory(Path.Combine(root, "www")).FullName;
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{repo}/stubs/https-server.py\" \"{_www}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            _url = _process.StandardOutput.ReadLine()!;
        }

        public string Add(string name, Dictionary<string, string> files)
        {
            using (var zip = new ZipArchive(File.Create(Path.Combine(_www, name)), ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var writer = new StreamWriter(zip.CreateEntry("GMacro-9.0-ü/" + file.Key).Open()))
                        writer.Write(file.Value);
            return _url + name;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
