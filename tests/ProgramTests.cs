// Runs the client and Setup as their own self-tests would be run, under Mono, each into a fresh folder.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramTests {
    /// <summary>
    /// Reads the assembly metadata value for the key and makes it a full path; First throws when no
    /// entry has that key.
    /// </summary>
    static string Built(string key) => Path.GetFullPath(typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value);

    /// <summary>
    /// Only a unique path is made here; the program under test creates the folder.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "toy-stock-test-" + Guid.NewGuid().ToString("N"));

    // Runs mono on the program and returns its exit code and standard error; a run past the limit fails.
    static (int code, string error) Run(string program, params string[] args) {
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(program) };
        using (var process = Process.Start(start)) {
            // Reading standard error starts before the wait, so a full pipe cannot stall the child
            // while the test waits.
            var error = process.StandardError.ReadToEndAsync();
            // The limit is 120000 ms, two minutes; the process is killed before the test fails.
            if (!process.WaitForExit(120000)) { process.Kill(); Assert.Fail("did not close by itself: " + program); }
            return (process.ExitCode, error.Result);
        }
    }

    [Theory]
    [InlineData("--self-test-missing")]
    [InlineData("--self-test")]
    public void ClientFallsBackToDownloadAndRecordsItsFailure(string mode) {
        string output = NewFolder();
        // The exit code is ignored; in both modes the outcome must come from the download
        // fallback's error.txt, with no WebView2 exception in the trace.
        Run(Built("Client"), mode, output);
        string error = File.ReadAllText(Path.Combine(output, "error.txt"));
        Assert.StartsWith("System.Net.WebException", error);
        Assert.Contains("DownloadFull", error);
        Assert.DoesNotContain("DllNotFoundException", error);
        Assert.DoesNotContain("WebView2RuntimeNotFoundException", error);
    }

    [Fact]
    public void SetupInstallsThePayloadAndStopsAtTheShortcut() {
        string root = NewFolder();
        var (code, error) = Run(Built("Setup"), "--self-test", root);
        // Setup is expected to exit with code 1, its standard error naming CreateShortcut.
        Assert.Equal(1, code);
        Assert.Contains("CreateShortcut", error);
        using (var zip = ZipFile.OpenRead(Built("Payload")))
        using (var entry = zip.GetEntry("toy-stock-windows-x64/玩具仓.exe").Open())
        using (var expected = new MemoryStream()) {
            entry.CopyTo(expected);
            // The installed program must match the payload's zip entry byte for byte.
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(root, "app", "玩具仓.exe")));
        }
        // No ".install-*" folder may be left under the root.
        Assert.Empty(Directory.GetDirectories(root, ".install-*"));
    }
}
