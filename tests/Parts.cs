using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The tests share / (drive C: here), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the built parts as the README does, through stubs/start.</summary>
    public abstract class Parts : IDisposable
    {
        protected static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly string[] made = new[] { "/Program Files (x86)", "/Windows" }.Where(d => !Directory.Exists(d)).ToArray();

        /// <summary>Runs the exe of a part and returns what it and the programs it started printed.</summary>
        protected static string Run(string exe, string registry, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs/start"), $"\"{Path.Combine(Root, exe)}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public virtual void Dispose()
        {
            foreach (var folder in made.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
