/*
 * Installs Crate into a per-user folder, either headless from the console or through a small
 * Windows Forms window. Main turns command-line flags into the static fields Root, LocalZip and
 * Mirror. Install, Download and Open read those fields later, so they must be set before Install
 * runs. Install follows a fixed sequence: a private Python, then pip, the app zip, the pip
 * packages, a model fetch through the app's own code, and optional shortcuts. Every step reports
 * through the shared Report delegate, which console mode prints and Win redirects onto its UI
 * thread while Install runs on a worker thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

// Crate installer. Sets up Crate without making anyone install Python.
// It downloads a private copy of Python into the user's own folder, gets the
// app, and installs the audio parts. Nothing is installed on the wider system.
//
// double click it, or: Crate-Setup.exe --quiet  (to run it headless)
//                      Crate-Setup.exe --shot out.png  (draw the window to a file)
internal static class Program
{
    /// <summary>
    /// When Mirror is set, only the text after the last slash of each URL is kept, so these file
    /// names must match what the mirror serves.
    /// </summary>
    const string PY = "https://www.python.org/ftp/python/3.12.10/python-3.12.10-embed-amd64.zip";
    const string PIP = "https://bootstrap.pypa.io/get-pip.py";
    const string APP = "https://downloads.example/Crate.zip";
    /// <summary>
    /// Space-separated names appended unchanged to the pip command line in Install.
    /// </summary>
    const string PARTS = "numpy scipy soundfile soxr librosa transformers imageio-ffmpeg torch";

    /// <summary>
    /// Defaults to a Crate folder under local application data and is replaced by --dir; every
    /// install path is built from it.
    /// </summary>
    public static string Root;
    /// <summary>
    /// Takes a percent, or a negative number for a detail line. It starts as a no-op so Install can
    /// run with no listener attached.
    /// </summary>
    public static Action<int, string> Report = delegate { };

    // The app zip can be given on the command line instead of being downloaded.
    public static string LocalZip;
    // The downloads can come from another site: its URL followed by each file's name.
    public static string Mirror;

    [STAThread]
    static int Main(string[] a)
    {
        // Forces TLS 1.2 for the HTTPS downloads instead of relying on the framework default.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crate");

        bool quiet = false, shortcuts = true;
        string shot = null;
        // Value flags take the next argument through ++i, and a value flag given last with nothing
        // after it is ignored. Unknown arguments are skipped, and a repeated flag keeps its last
        // value.
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] == "--quiet") quiet = true;
            else if (a[i] == "--no-shortcuts") shortcuts = false;
            else if (a[i] == "--dir" && i + 1 < a.Length) Root = a[++i];
            else if (a[i] == "--shot" && i + 1 < a.Length) shot = a[++i];
            else if (a[i] == "--zip" && i + 1 < a.Length) LocalZip = a[++i];
            else if (a[i] == "--mirror" && i + 1 < a.Length) Mirror = a[++i];
        }

        if (quiet)
        {
            // For example, (14, "x") prints "14% x", while (-1, "x") prints "    x" as an indented
            // detail line.
            Report = (p, s) => Console.WriteLine((p < 0 ? "    " : p + "% ") + s);
            // The exit code is 0 on success and 1 on any exception, for scripted callers.
            try { Install(shortcuts); return 0; }
            catch (Exception e) { Console.WriteLine("FAILED: " + e.Message); return 1; }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var w = new Win { Shortcuts = shortcuts };
        if (shot != null)
        {
            // Draw the window without showing it, to confirm it builds and fits.
            w.StartPosition = FormStartPosition.Manual;
            // This spot is off every monitor, yet Show still creates the handles DrawToBitmap
            // needs, and DoEvents lets pending layout and paint messages run before capture.
            w.Location = new Point(-32000, -32000);
            w.ShowInTaskbar = false;
            w.Show();
            Application.DoEvents();
            using (var bmp = new Bitmap(w.Width, w.Height))
            {
                w.DrawToBitmap(bmp, new Rectangle(0, 0, w.Width, w.Height));
                bmp.Save(shot);
            }
            return 0;
        }
        Application.Run(w);
        return 0;
    }

    /// <summary>
    /// Install checks whether this file exists, so a rerun skips the Python download.
    /// </summary>
    public static string Python { get { return Path.Combine(Root, "python", "python.exe"); } }
    public static string AppDir { get { return Path.Combine(Root, "app"); } }

    public static void Install(bool shortcuts)
    {
        string py = Path.Combine(Root, "python");
        string tmp = Path.Combine(Root, "tmp");
        // Creating tmp also creates Root and any missing parent folders.
        Directory.CreateDirectory(tmp);

        Report(2, "Getting Python");
        if (!File.Exists(Python))
        {
            Download(PY, Path.Combine(tmp, "python.zip"));
            Unzip(Path.Combine(tmp, "python.zip"), py, "");
        }
        // Let it see installed packages, not just its own.
        foreach (string pth in Directory.GetFiles(py, "python*._pth"))
            File.WriteAllLines(pth, new[] { Path.GetFileNameWithoutExtension(pth) + ".zip", ".", "Lib\\site-packages", "..\\app", "import site" });

        Report(6, "Getting the install tools");
        // pip is treated as installed if its package folder exists, so get-pip runs only once.
        if (!Directory.Exists(Path.Combine(py, "Lib", "site-packages", "pip")))
        {
            Download(PIP, Path.Combine(tmp, "get-pip.py"));
            Run(Python, "\"" + Path.Combine(tmp, "get-pip.py") + "\" --no-warn-script-location --disable-pip-version-check", py);
        }

        Report(10, "Getting Crate");
        // Unlike Python and pip, the app zip is fetched and unpacked again on every run,
        // overwriting the earlier files.
        if (LocalZip != null) File.Copy(LocalZip, Path.Combine(tmp, "crate.zip"), true);
        else Download(APP, Path.Combine(tmp, "crate.zip"));
        // Only entries under the top-level Crate/ folder are extracted, with that prefix removed,
        // so Crate/launch.pyw lands at app\launch.pyw.
        Unzip(Path.Combine(tmp, "crate.zip"), AppDir, "Crate/");

        Report(14, "Installing the audio parts. This is the long step.");
        // Any non-zero pip exit makes Run throw, which ends Install here.
        Run(Python, "-m pip install --no-warn-script-location --disable-pip-version-check --prefer-binary " + PARTS, py);

        Report(70, "Getting the listening model, about 780 MB");
        // Runs inside AppDir and calls the app's engine.ear. The text says this step fetches the
        // model, and the progress jumps from 70 to 96 when it ends.
        Run(Python, "-c \"import engine; engine.ear(); print('model ready')\"", AppDir);

        if (shortcuts)
        {
            Report(96, "Putting Crate on your desktop");
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Crate.lnk"));
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Crate.lnk"));
        }
        // Cleanup is best-effort, so a locked temp file cannot turn a finished install into a
        // failure.
        try { Directory.Delete(tmp, true); } catch { }
        Report(100, "Crate is installed.");
    }

    public static void Open()
    {
        // pythonw starts the app with no console window, using the same target, arguments and
        // folder as the shortcuts.
        Process.Start(new ProcessStartInfo(Path.Combine(Root, "python", "pythonw.exe"),
            "\"" + Path.Combine(AppDir, "launch.pyw") + "\"") { WorkingDirectory = AppDir, UseShellExecute = false });
    }

    static void Download(string url, string to)
    {
        // Mirror is joined directly to the file name, so it needs its own trailing separator. A
        // mirror ending in "files/" fetches "files/get-pip.py".
        if (Mirror != null) url = Mirror + url.Substring(url.LastIndexOf('/') + 1);
        using (var wc = new WebClient())
        {
            wc.Headers.Add("User-Agent", "CrateInstaller/1.0");
            wc.DownloadFile(url, to);
        }
    }

    static void Unzip(string zip, string to, string strip)
    {
        using (var z = ZipFile.OpenRead(zip))
        {
            foreach (var e in z.Entries)
            {
                // Backslash separators are normalised so the prefix test and the trailing-slash
                // test below see one form.
                string n = e.FullName.Replace('\\', '/');
                if (strip.Length > 0)
                {
                    if (!n.StartsWith(strip)) continue;
                    n = n.Substring(strip.Length);
                }
                // Skips directory entries and the bare prefix entry, which become empty once
                // stripped.
                if (n.Length == 0 || n.EndsWith("/")) continue;
                string dest = Path.GetFullPath(Path.Combine(to, n));
                // GetFullPath collapses ".." segments before this prefix test runs.
                if (!dest.StartsWith(Path.GetFullPath(to))) continue;	// no path escapes
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Overwrite is on so a rerun can replace files from an earlier install.
                e.ExtractToFile(dest, true);
            }
        }
    }

    // Run a program and stream its lines into the report, so the window shows
    // what is actually happening instead of sitting frozen for 10 minutes.
    static void Run(string exe, string args, string cwd)
    {
        var psi = new ProcessStartInfo(exe, args);
        psi.WorkingDirectory = cwd;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Puts the child Python into UTF-8 mode and silences a Hugging Face symlink warning in the
        // streamed output.
        psi.EnvironmentVariables["PYTHONUTF8"] = "1";
        psi.EnvironmentVariables["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1";
        // Holds the most recent non-blank line from either stream, and becomes the detail of the
        // failure message.
        string last = "";
        using (var p = new Process())
        {
            p.StartInfo = psi;
            DataReceivedEventHandler h = (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                string line = e.Data.Trim();
                last = line;
                // Sent as -1 so the window shows it in the detail label without moving the bar. It
                // is cut to 90 characters.
                Report(-1, line.Length > 90 ? line.Substring(0, 90) : line);
            };
            p.OutputDataReceived += h;
            p.ErrorDataReceived += h;
            p.Start();
            // Both pipes are read asynchronously, so a child filling one pipe cannot stall while
            // the other is being read.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the async output handlers to drain, so
            // last is final before the exit code is checked.
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("A step did not finish. " + last);
        }
    }

    // A .lnk is awkward to write by hand, so ask the shell to make one.
    static void Shortcut(string lnk)
    {
        // WScript.Shell is created by ProgID and driven through dynamic late binding.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic s = shell.CreateShortcut(lnk);
        s.TargetPath = Path.Combine(Root, "python", "pythonw.exe");
        s.Arguments = "\"" + Path.Combine(AppDir, "launch.pyw") + "\"";
        s.WorkingDirectory = AppDir;
        s.IconLocation = Path.Combine(AppDir, "web", "crate.ico");
        s.Description = "Crate audio sorter";
        s.Save();
    }
}

// --- the window ------------------------------------------------------------

class Win : Form
{
    static readonly Color Void = Color.FromArgb(10, 10, 10);
    static readonly Color Ink = Color.FromArgb(240, 240, 255);
    static readonly Color Muted = Color.FromArgb(156, 163, 175);
    static readonly Color Gold = Color.FromArgb(245, 197, 24);
    static readonly Color Bad = Color.FromArgb(248, 113, 113);
    static readonly Color Line = Color.FromArgb(42, 42, 42);

    Label status, detail;
    ProgressBar bar;
    Button go;
    /// <summary>
    /// done means the install succeeded and the button now opens Crate. busy means the worker
    /// thread is running, which makes closing ask first.
    /// </summary>
    bool done, busy;
    public bool Shortcuts = true;

    public Win()
    {
        Text = "Crate Installer";
        ClientSize = new Size(560, 400);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Void;
        ForeColor = Ink;
        // Scaling is off so the fixed pixel bounds below stay as laid out.
        AutoScaleMode = AutoScaleMode.None;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Controls.Add(Lab("CRATE INSTALLER", 32, 28, 496, 20, new Font("Consolas", 9.5f), Muted));
        Controls.Add(Lab("CRATE", 24, 44, 512, 92, new Font("Segoe UI Black", 54f), Ink));
        Controls.Add(Lab("Sorts a folder of audio by tempo, key and genre.\nOne click installs everything. It downloads about 1.6 GB and takes 5 to 15 minutes.",
            32, 146, 496, 66, new Font("Segoe UI", 11f), Muted));

        status = Lab("Ready when you are.", 32, 226, 496, 24, new Font("Segoe UI Semibold", 11f), Ink);
        detail = Lab("", 32, 250, 496, 20, new Font("Consolas", 8.5f), Muted);
        Controls.Add(status); Controls.Add(detail);

        bar = new ProgressBar();
        bar.SetBounds(32, 280, 496, 10);
        bar.Maximum = 100;
        Controls.Add(bar);

        go = new Button();
        go.Text = "Install Crate";
        go.SetBounds(32, 316, 496, 52);
        go.FlatStyle = FlatStyle.Flat;
        go.FlatAppearance.BorderSize = 0;
        go.BackColor = Gold;
        go.ForeColor = Void;
        go.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        go.Cursor = Cursors.Hand;
        go.Click += delegate
        {
            if (done) { Program.Open(); Close(); }
            else Start();
        };
        Controls.Add(go);
        AcceptButton = go;

        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Answering No keeps the window open. Answering Yes closes it, and the background
            // worker ends with the process. The skip checks in Install let a later run resume.
            if (busy && MessageBox.Show(this, "Crate is still installing. Stop now? You can run the installer again later and it picks up where it left off.", "Crate Installer", MessageBoxButtons.YesNo) == DialogResult.No)
                e.Cancel = true;
        };
    }

    static Label Lab(string t, int x, int y, int w, int h, Font f, Color c)
    {
        var l = new Label();
        l.Text = t;
        l.SetBounds(x, y, w, h);
        l.Font = f;
        l.ForeColor = c;
        l.BackColor = Color.Transparent;
        l.AutoEllipsis = true;
        return l;
    }

    void Start()
    {
        busy = true;
        go.Enabled = false;
        go.Text = "Installing…";
        go.BackColor = Line;
        status.ForeColor = Ink;

        // This delegate is called from the worker thread and from process output threads, so
        // BeginInvoke moves each update onto the UI thread. Exceptions are swallowed, such as when
        // the window handle is already gone after closing.
        Program.Report = delegate(int p, string s)
        {
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // A detail line changes only the detail label. A progress step sets the bar
                    // and status and clears the old detail.
                    if (p < 0) { detail.Text = s; return; }
                    bar.Value = p;
                    status.Text = s;
                    detail.Text = "";
                });
            }
            catch { }
        };

        // IsBackground keeps this thread from holding the process open once the window closes.
        new Thread(delegate()
        {
            string err = null;
            // Any failure becomes just its message, which is shown after the UI is restored.
            try { Program.Install(Shortcuts); }
            catch (Exception e) { err = e.Message; }
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    busy = false;
                    go.Enabled = true;
                    go.BackColor = Gold;
                    if (err == null)
                    {
                        done = true;
                        go.Text = "Open Crate";
                        detail.Text = Shortcuts ? "A Crate icon is on your desktop." : "";
                    }
                    else
                    {
                        status.ForeColor = Bad;
                        status.Text = "The install stopped. Check your internet and try again.";
                        // The message is cut to 90 characters, the same limit as the streamed
                        // detail lines.
                        detail.Text = err.Length > 90 ? err.Substring(0, 90) : err;
                        go.Text = "Try again";
                    }
                });
            }
            catch { }
        }) { IsBackground = true }.Start();
    }
}
