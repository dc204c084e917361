using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace ZenvaTra.Tests
{
    // Runs the built Spirit-Core-Engine.exe under Mono as a user does, with its own fresh vault.
    public static class Programm
    {
        public static string LetzterFehler = "";

        public static string Exe => Path.Combine(Path.GetDirectoryName(new Uri(typeof(Programm).Assembly.CodeBase).LocalPath), "Spirit-Core-Engine.exe");

        public static string NeuerOrdner(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "spirit_test_" + name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // Returns exit code and stdout; env adds variables (a fresh vault unless SPIRIT_VAULT_ROOT is given).
        public static int Start(out string stdout, Dictionary<string, string> env, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env == null || !env.ContainsKey("SPIRIT_VAULT_ROOT")) psi.EnvironmentVariables["SPIRIT_VAULT_ROOT"] = NeuerOrdner("vault");
            if (env == null || !env.ContainsKey("SPIRIT_LICENSE_STATE_DIR")) psi.EnvironmentVariables["SPIRIT_LICENSE_STATE_DIR"] = NeuerOrdner("lic");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } throw new TimeoutException(string.Join(" ", args)); }
                LetzterFehler = err.Result;
                return p.ExitCode;
            }
        }

        // The last line of stdout that parses as a JSON object.
        public static Dictionary<string, object> Json(string stdout)
        {
            var lines = stdout.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("{")) return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l);
            }
            throw new Exception("no JSON in: " + stdout + LetzterFehler);
        }
    }
}
