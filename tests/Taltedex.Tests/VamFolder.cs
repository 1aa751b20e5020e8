using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Tests
{
    /// <summary>A small VaM folder in the temp directory, laid out as VaM lays out its own.</summary>
    public sealed class VamFolder : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new Guid give each instance its own folder, so tests running
        /// in parallel do not collide.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "taltedex-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public VamFolder()
        {
            foreach (var d in new[] { "AddonPackages", "Saves/scene", "Custom", "BepInEx/config" })
                Directory.CreateDirectory(Path.Combine(Root, d));
        }

        public string PathOf(string relative) { return Path.Combine(Root, relative); }

        /// <summary>A loose file under the VaM folder.</summary>
        public VamFolder File(string relative, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            System.IO.File.WriteAllText(PathOf(relative), content);
            return this;
        }

        public VamFolder Bytes(string relative, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            System.IO.File.WriteAllBytes(PathOf(relative), content);
            return this;
        }

        /// <summary>AddonPackages/Creator.Package.Version.var: a meta.json by default, then the entries as (path, content) pairs.</summary>
        public VamFolder Var(string uid, params string[] pathsAndContents)
        {
            string file = PathOf("AddonPackages/" + uid + ".var");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                bool meta = false;
                // A trailing path without content is ignored.
                for (int i = 0; i + 1 < pathsAndContents.Length; i += 2)
                {
                    // If the caller supplies its own meta.json, the default one is not added.
                    meta |= pathsAndContents[i] == "meta.json";
                    Put(zip, pathsAndContents[i], pathsAndContents[i + 1]);
                }
                if (!meta)
                    Put(zip, "meta.json", "{\"licenseType\": \"CC BY\", \"creatorName\": \"" + uid.Split('.')[0] +
                        "\", \"packageName\": \"" + uid.Split('.')[1] + "\", \"dependencies\": {}}");
            }
            return this;
        }

        private static void Put(ZipArchive zip, string path, string content)
        {
            // UTF-8 without a BOM, so each entry begins with its first character, such as the '{'
            // of JSON.
            using (var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false))) w.Write(content);
        }

        /// <summary>One setting in BepInEx/config/GUID.cfg, as a user would write it before starting VaM.</summary>
        public VamFolder Config(string guid, string section, string key, string value)
        {
            System.IO.File.AppendAllText(PathOf("BepInEx/config/" + guid + ".cfg"), "[" + section + "]\n" + key + " = " + value + "\n\n");
            return this;
        }

        /// <summary>Runs the host on this folder with these commands (quit is added) and returns all it printed.</summary>
        public string Run(params string[] commands)
        {
            using (var host = new HostSession(Root)) return host.Send(commands) + host.Quit();
        }

        /// <summary>The text shown by each `screen` command in the host's output, in order.</summary>
        public static List<string> Screens(string output)
        {
            var screens = new List<string>();
            // Singleline lets . span lines, and the lazy match keeps each screen separate from the
            // next one.
            foreach (Match m in Regex.Matches(output, @"> --- screen ---\n(.*?)> --- end ---", RegexOptions.Singleline)) screens.Add(m.Groups[1].Value);
            return screens;
        }

        /// <summary>
        /// An IOException during cleanup is swallowed, so a file still held open does not fail the
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }

    /// <summary>examples/VamHost, built beside these tests, run as the program it is; commands sent in steps.</summary>
    public sealed class HostSession : IDisposable
    {
        private readonly Process _p;
        private readonly System.Threading.Tasks.Task<string> _err;

        /// <summary>The dll of a program of this repository (its project folder, then the dll's name), built beside these tests.</summary>
        public static string BuiltDll(string project, string dll)
        {
            // The trailing separator is trimmed so Name gives the last folder. Five parents up
            // from bin/<config>/<framework> under tests/Taltedex.Tests is the repository root. The
            // host dll is then looked for under the same configuration and framework folders.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string repo = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(repo, project, "bin", bin.Parent.Name, bin.Name, dll);
        }

        public HostSession(string vamFolder)
        {
            string dll = BuiltDll(Path.Combine("examples", "VamHost"), "VamHost.dll");
            // Both paths are quoted, so spaces in the temp folder or repository path survive.
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + vamFolder + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            });
            // Stderr is drained from the start, so a full stderr pipe cannot stall the host while
            // stdout is being read.
            _err = _p.StandardError.ReadToEndAsync();
        }

        /// <summary>Runs the commands and returns what the host printed from boot (first call) or the last step on.</summary>
        public string Send(params string[] commands)
        {
            foreach (var c in commands) _p.StandardInput.WriteLine(c);
            // This is a marker command. The host echoes each command as "> command", and reading
            // stops at this echo, which is left out of the result. If the host exits early,
            // ReadLine returns null and the loop ends.
            _p.StandardInput.WriteLine("frames 0");
            _p.StandardInput.Flush();
            var sb = new StringBuilder();
            string line;
            while ((line = _p.StandardOutput.ReadLine()) != null && line != "> frames 0") sb.Append(line).Append('\n');
            return sb.ToString();
        }

        /// <summary>quit, then the rest of what the host printed, stderr included.</summary>
        public string Quit()
        {
            _p.StandardInput.WriteLine("quit");
            // Closing stdin gives the host end of input after quit.
            _p.StandardInput.Close();
            var rest = _p.StandardOutput.ReadToEndAsync();
            // The host gets two minutes (120000 ms) to exit, or it is killed and the test fails.
            if (!_p.WaitForExit(120000)) { _p.Kill(); throw new TimeoutException("host did not quit"); }
            // Stderr is appended after all of stdout, not interleaved with it.
            return rest.Result + _err.Result;
        }

        public void Dispose() { if (!_p.HasExited) _p.Kill(); _p.Dispose(); }
    }
}
