using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;

namespace WorldCache.Tests
{
    /// <summary>
    /// The start of example/Program.cs in this process (each test runs in a process of its own:
    /// tests/run.sh), its output captured; or the example itself as a process of its own.
    /// </summary>
    internal sealed class TestGame
    {
        static readonly StringBuilder output = new StringBuilder();
        internal readonly string Dir;
        internal readonly GameHost Host;

        internal static string NewDir() => Directory.CreateTempSubdirectory("wc-test-").FullName;

        /// <summary>The game started with these options (a new DIR unless they name one), the plug-in and
        /// the plugins of these assemblies.</summary>
        internal TestGame(string options = "", params System.Reflection.Assembly[] more)
        {
            // the test itself holds a pool thread: the plug-in's background checks get threads of their own
            System.Threading.ThreadPool.SetMinThreads(16, 16);
            Console.SetOut(TextWriter.Synchronized(new StringWriter(output)));
            GameOptions parsed = GameOptions.Parse((options.Contains("--dir") ? options : options + " --dir " + NewDir()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Dir = parsed.Dir;
            Paths.SetGameRoot(parsed.Dir);
            Host = new GameHost(parsed);
            Chainloader.Start(new[] { typeof(Plugin).Assembly }.Concat(more).ToArray());
        }

        internal static string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Runs the commands; returns what they printed.</summary>
        internal string Run(params string[] commands)
        {
            int from = Output.Length;
            foreach (string c in commands) Host.Command(c);
            return Output.Substring(from);
        }

        internal string Save => Path.Combine(Dir, "save", "worldcache");

        /// <summary>tests/SampleMod built as this version: its DLL, to go into DIR/BepInEx/plugins.</summary>
        internal static string SampleMod(string version)
        {
            string project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../SampleMod"));
            using (Process build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -c Release -nologo -v q -p:ModVersion={version}") { RedirectStandardOutput = true }))
            {
                build.StandardOutput.ReadToEnd();
                build.WaitForExit();
            }
            string dll = Path.Combine(NewDir(), "SampleMod.dll");
            File.Copy(Path.Combine(project, "bin/Release/net10.0/SampleMod.dll"), dll);
            return dll;
        }

        /// <summary>The example started as a process with these options, the commands on its input.</summary>
        internal static string Example(string options, params string[] commands)
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example/bin", config, "net10.0/Example.dll"));
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + options)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            using Process p = Process.Start(start);
            foreach (string c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }
}
