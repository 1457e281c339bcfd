using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteRo.Tests
{
    /// <summary>The stand-in site (stubs/site.py) on a free port, for one test.</summary>
    internal sealed class Site : IDisposable
    {
        readonly Process p;
        public readonly string Url;

        public Site(params string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "site.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var psi = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(root, "stubs", "site.py"), "--port", "0" }.Concat(args).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true };
            p = Process.Start(psi);
            string line = p.StandardOutput.ReadLine();
            Url = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
        }

        public int Port { get { return new Uri(Url).Port; } }

        public void Register(string login, string password)
        {
            new Api(Url).Call("/api/register", new Dictionary<string, object> { { "login", login }, { "password", password } });
        }

        public void Dispose() { try { p.Kill(); } catch (Exception) { } p.Dispose(); }
    }

    /// <summary>Each test gets its own folder for settings, the sent-log registry and the hosts file.</summary>
    public abstract class TestBase
    {
        protected readonly string Tmp = Path.Combine(Path.GetTempPath(), "veltero-" + Guid.NewGuid().ToString("N"));

        protected TestBase()
        {
            Directory.CreateDirectory(Tmp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Tmp, "config"));
            Environment.SetEnvironmentVariable("VELTERO_SENTLOGS", Path.Combine(Tmp, "sentlogs.txt"));
            Environment.SetEnvironmentVariable("VELTERO_HOSTS", Path.Combine(Tmp, "hosts"));
        }

        protected string In(string rel) { return Path.Combine(Tmp, rel); }

        protected string Write(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(rel)));
            File.WriteAllText(In(rel), text);
            return In(rel);
        }

        /// <summary>--cli with the given arguments and a result file; returns what it wrote.</summary>
        protected string Cli(int rc, params string[] args)
        {
            string output = In("out-" + Guid.NewGuid().ToString("N") + ".txt");
            Assert.Equal(rc, VelteRo.Cli.Run(new[] { "--cli" }.Concat(args).Concat(new[] { output }).ToArray()));
            return File.ReadAllText(output);
        }
    }
}
