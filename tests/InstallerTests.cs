/*
 * Tests the installer both as a separate process and through its Win form in the test process. The
 * Site fixture is shared by the tests in this class. Its constructor runs mirror.py with python3
 * to fill a mirror folder, then does one headless install into Dir/inst and keeps the exit code
 * and output for the tests. Other tests reinstall into that root, or set Program's static Root and
 * Mirror before they build a Win. Start captures a child's output, and Until pumps window messages
 * while it polls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Builds the stand-in download site once and installs from it, as a user would, into one folder.
public class Site : IDisposable
{
    /// <summary>
    /// The "N" GUID format gives 32 hex digits with no dashes, so each fixture gets its own folder,
    /// and Dispose can remove everything at once.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "crate-" + Guid.NewGuid().ToString("N"));
    public string Root { get { return Path.Combine(Dir, "inst"); } }
    public string Wheels { get { return Path.Combine(Dir, "site", "wheels"); } }
    public readonly int Exit;
    public readonly string Out;

    public Site()
    {
        // Goes four folders up from the test binaries' folder to reach stubs.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        // The mirror must exist before any install, and the script's output becomes the assert
        // message.
        Assert.True(InstallerTests.Start("python3", "\"" + Path.Combine(stubs, "mirror.py") + "\" \"" + Path.Combine(Dir, "site") + "\"", out Out) == 0, Out);
        // The result is stored rather than asserted, so a failed install still builds the fixture
        // and only the tests that check Exit fail.
        Exit = Setup("--quiet --no-shortcuts --dir \"" + Root + "\" --mirror " + Url("site"), out Out);
    }

    // A folder of the test's as a file:// mirror.
    public string Url(string folder)
    {
        string d = Path.Combine(Dir, folder);
        Directory.CreateDirectory(d);
        return new Uri(d + "/").AbsoluteUri;
    }

    public int Setup(string args, out string output)
    {
        // Passing Wheels keeps pip offline for every fixture install.
        return InstallerTests.Start(typeof(Program).Assembly.Location, args, out output, Wheels);
    }

    /// <summary>
    /// Cleanup errors are swallowed so that a leftover lock cannot fail the run.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

public class InstallerTests : IClassFixture<Site>
{
    readonly Site site;
    public InstallerTests(Site s) { site = s; }

    public static int Start(string exe, string args, out string output, string wheels = null)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // pip reads PIP_* variables as options, so these act as --no-index and --find-links
        // pointing at the wheels folder.
        if (wheels != null) { psi.EnvironmentVariables["PIP_NO_INDEX"] = "1"; psi.EnvironmentVariables["PIP_FIND_LINKS"] = wheels; }
        using (var p = Process.Start(psi))
        {
            // Reading stderr asynchronously while stdout is read synchronously keeps either pipe
            // from filling and stalling the child; the output is stdout followed by stderr, not
            // interleaved.
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static bool Until(Func<bool> done)
    {
        // Polls every 20 ms for up to 60 s and returns false on timeout, so the caller's Assert
        // fails instead of hanging.
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 60; System.Threading.Thread.Sleep(20))
        {
            // Lets the form handle queued messages on this thread, because no message loop runs
            // here.
            Application.DoEvents();
            if (done()) return true;
        }
        return false;
    }

    [Fact]
    public void ShotWritesAPngOfTheWindow()
    {
        string png = Path.Combine(site.Dir, "shot.png");
        string output;
        Assert.Equal(0, Start(typeof(Program).Assembly.Location, "--shot \"" + png + "\"", out output));
        using (var w = new Win())
        using (var img = Image.FromFile(png))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, img.RawFormat);
            // A fresh Win gives the expected size, so the PNG must cover the whole window.
            Assert.Equal(w.Size, img.Size);
        }
    }

    [Fact]
    public void HeadlessInstallSetsUpPythonTheAppAndTheParts()
    {
        Assert.True(site.Exit == 0, site.Out);
        Assert.Contains("    model ready", site.Out);
        // TrimEnd drops the trailing newline before the final line is checked.
        Assert.EndsWith("100% Crate is installed.", site.Out.TrimEnd());
        string py = Path.Combine(site.Root, "python");
        Assert.True(File.Exists(Path.Combine(site.Root, "app", "engine.py")));
        foreach (string part in "numpy scipy soundfile soxr librosa transformers imageio_ffmpeg torch pip".Split())
            Assert.True(Directory.Exists(Path.Combine(py, "Lib", "site-packages", part)), part);
        // The stub python puts every line except "import site" on PYTHONPATH, relative to the
        // python folder, so "..\\app" makes engine.py importable.
        Assert.Equal(new[] { "python312.zip", ".", "Lib\\site-packages", "..\\app", "import site" }, File.ReadAllLines(Path.Combine(py, "python312._pth")));
        Assert.False(Directory.Exists(Path.Combine(site.Root, "tmp")));
    }

    [Fact]
    public void ReinstallKeepsPythonTakesTheGivenZipInsideTheAppAndStopsOnAFailedStep()
    {
        string zip = Path.Combine(site.Dir, "given.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Only the first entry may land in app; the other two sit outside that folder or climb
            // out with "..". Each one's text raises SystemExit with a message the test looks for.
            foreach (string n in new[] { "Crate/engine.py", "Other/outside.txt", "Crate/../escaped.txt" })
                using (var s = new StreamWriter(z.CreateEntry(n).Open()))
                    s.Write("def ear():\n    raise SystemExit('no model in this zip')\n");
        }
        string output;
        int exit = site.Setup("--quiet --no-shortcuts --dir \"" + site.Root + "\" --zip \"" + zip + "\" --mirror " + site.Url("empty"), out output);
        // The failure must come from the zip's code, not from the empty mirror, so the Python
        // already under Root has to be reused.
        Assert.Equal(1, exit);
        Assert.Contains("FAILED: A step did not finish. no model in this zip", output);
        Assert.Contains("no model in this zip", File.ReadAllText(Path.Combine(site.Root, "app", "engine.py")));
        // Searches all of Dir recursively, so neither stray entry may be written anywhere in the
        // test folder.
        foreach (string n in new[] { "outside.txt", "escaped.txt" })
            Assert.Empty(Directory.GetFiles(site.Dir, n, SearchOption.AllDirectories));
    }

    [Fact]
    public void WindowShowsWhyTheInstallStopped()
    {
        Program.Root = Path.Combine(site.Dir, "win");
        Program.Mirror = site.Url("empty");
        using (var w = new Win())
        {
            w.Show();
            var go = w.Controls.OfType<Button>().Single();
            // Indexing by position ties the test to the order in which Win adds its controls.
            Label status = (Label)w.Controls[3], detail = (Label)w.Controls[4];
            go.PerformClick();
            Assert.True(Until(() => go.Text == "Try again"), go.Text);
            Assert.StartsWith("The install stopped.", status.Text);
            Assert.Equal(Color.FromArgb(248, 113, 113), status.ForeColor);
            Assert.StartsWith("Could not find file", detail.Text);
        }
        Program.Mirror = null;
    }

    [Fact]
    public void WindowWithoutShortcutsFinishes()
    {
        Program.Root = Path.Combine(site.Dir, "win-quiet");
        Program.Mirror = site.Url("site");
        // Win installs inside this process, so these variables are set here, where its child
        // processes inherit them.
        Environment.SetEnvironmentVariable("PIP_NO_INDEX", "1");
        Environment.SetEnvironmentVariable("PIP_FIND_LINKS", site.Wheels);
        using (var w = new Win { Shortcuts = false })
        {
            w.Show();
            var go = w.Controls.OfType<Button>().Single();
            go.PerformClick();
            Assert.True(Until(() => go.Enabled));
            Assert.Equal("Open Crate", go.Text);
            // On success the detail label is left empty.
            Assert.Equal("", w.Controls[4].Text);
        }
        Program.Mirror = null;
    }

    [Fact]
    public void OpenStartsTheAppThroughPythonw()
    {
        Program.Root = site.Root;
        string opened = Path.Combine(Program.AppDir, "opened.txt");
        Program.Open();
        // The app in the fixture's install is expected to write opened.txt when it starts, and the
        // file is polled for up to 60 s.
        Assert.True(Until(() => File.Exists(opened)));
    }
}
