// Stand-in for the Windows embeddable Python's python.exe and pythonw.exe, which can't run here.
// It runs this machine's python3 with the same arguments in the same folder, with the folders that
// its python*._pth lists as PYTHONPATH, and sends pip's installs to its own Lib/site-packages.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Python
{
    static int Main(string[] a)
    {
        string home = AppDomain.CurrentDomain.BaseDirectory;
        var psi = new ProcessStartInfo("python3", string.Join(" ", a.Select(x => "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["PYTHONPATH"] = string.Join(":", Directory.GetFiles(home, "python*._pth")
            .SelectMany(File.ReadAllLines).Where(l => l != "import site")
            .Select(l => Path.GetFullPath(Path.Combine(home, l.Replace('\\', '/')))));
        psi.EnvironmentVariables["PIP_TARGET"] = Path.Combine(home, "Lib", "site-packages");
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
