/*
 * Runs the compiled example host as a child `dotnet` process that points at one data directory,
 * types a scripted list of console commands followed by `quit`, and captures everything it prints.
 * One instance can run several times against the same directory, so a later run sees what an
 * earlier one saved, and `Cfg` reads the preferences file the host leaves there.
 */
using System.Diagnostics;

namespace Tests
{
    /// <summary>Starts the example host in a process of its own with a fresh --dir and types the commands.</summary>
    public sealed class HostRun
    {
        public string Dir { get; }
        public string Output { get; private set; } = "";

        public HostRun(string dir = null)
        {
            // With no directory given, a fresh one under the temp path with a unique hex suffix
            // keeps concurrent runs from sharing saved state.
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "psycho-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        public string Run(int seed, params string[] commands) => RunArgs(new[] { "--seed", seed.ToString() }, commands);

        public string RunArgs(string[] args, params string[] commands)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(dll);
            psi.ArgumentList.Add("--dir");
            psi.ArgumentList.Add(Dir);
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Both output streams start draining before any input is written, so a host that fills
            // a pipe cannot stall while commands are still being typed.
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            foreach (var c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Close();
            // Waits up to 240 seconds; on timeout the whole process tree is killed and the run
            // fails.
            if (!p.WaitForExit(240000)) { p.Kill(true); throw new TimeoutException("host did not finish"); }
            Output = outp.Result + err.Result;
            return Output;
        }

        public string Cfg => File.ReadAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"));

        /// <summary>The lines after the one that contains marker (the output of the command that printed it).</summary>
        public static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
    }
}
