/*
 * Runs the built player as a child `dotnet` process and captures what it prints. The prefs file
 * path reaches the player through the `UNITY_PLAYERPREFS` environment variable. A command script
 * goes to its standard input, and the exit code, stdout and stderr are collected. Stdout is then
 * grouped into screens: each `scene: ` line starts one, and the directly following text, button
 * and slider lines are appended to it. Static helpers create prefs files, either empty or holding
 * won-night progress JSON, and search a screen's text for the selected button, required parts or
 * match counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Solnorel.Tests.Player
{
    /// <summary>One run of the built player, started afresh with its own PlayerPrefs file and fed a script (after a second for the menu to fade in; quit appended).</summary>
    sealed class PlayerRun
    {
        public int Code;
        public string Out, Err, Prefs;
        public readonly List<string> Screens = new List<string>();

        /// <summary>A fresh path in the temp folder.</summary>
        public static string Temp(string kind) => Path.Combine(Path.GetTempPath(), $"solnorel-{kind}-{Guid.NewGuid():N}");

        /// <summary>
        /// Without `json`, only the fresh path is returned and nothing is written to disk.
        /// </summary>
        public static string NewPrefs(string json = null)
        {
            var path = Temp("prefs") + ".json";
            if (json != null) File.WriteAllText(path, json);
            return path;
        }

        /// <summary>Saved progress: the tutorial won (or only its first night), nights 1…n won, plus extra keys.</summary>
        public static string Won(int nights, string extra = "", string tutorial = "tutorial-02") =>
            NewPrefs("{" + string.Join(",", new[] {tutorial}.Concat(Enumerable.Range(1, nights).Select(i => $"perspective-night-{i:00}"))
                .Select(id => $"\"solnorel2.progress.{id}\":\"{{\\\"stars\\\":3,\\\"best\\\":9,\\\"spent\\\":60}}\"")) + extra + "}");

        public static PlayerRun Start(string script, string prefs = null, params string[] args)
        {
            var r = new PlayerRun { Prefs = prefs ?? NewPrefs() };
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["UNITY_PLAYERPREFS"] = r.Prefs;
            using var p = Process.Start(psi);
            // Both output streams are read asynchronously before input is written, so neither pipe
            // can fill up and stall the child while the script is fed.
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            // The script is preceded by a one-second wait and followed by `quit`; closing stdin on
            // the next line ends the input.
            p.StandardInput.Write("wait 1\n" + script + "\nquit\n");
            p.StandardInput.Close();
            // If the player is still running after 60 s, its whole process tree is killed and the
            // test fails.
            if (!p.WaitForExit(60000)) { p.Kill(true); Assert.Fail("the player did not end within 60 s"); }
            (r.Code, r.Out, r.Err) = (p.ExitCode, output.Result, errors.Result);
            // `open` tracks whether the previous line belonged to a screen. For example, `scene:
            // X`, `text "a"`, `[audio] ...`, `text "b"` yields one screen of the first two lines,
            // and `text "b"` is dropped.
            var open = false;
            foreach (var line in r.Out.Split('\n'))
                if (line.StartsWith("scene: ")) { r.Screens.Add(line); open = true; }
                else if (open && Regex.IsMatch(line, "^(text|button|slider) \"")) r.Screens[^1] += "\n" + line;
                else open = false;
            return r;
        }

        /// <summary>The caption of the selected button on a screen, or null.</summary>
        public static string Selected(string screen) => Regex.Match(screen, "button \"([^\"]*)\" \\[on\\] selected").Groups[1] is var g && g.Success ? g.Value : null;

        public static void Shows(string screen, params string[] parts) => Assert.All(parts, t => Assert.Contains(t, screen));

        /// <summary>
        /// This counts non-overlapping literal matches, because escaping makes quotes and brackets
        /// in `part` match as written.
        /// </summary>
        public static int Count(string screen, string part) => Regex.Matches(screen, Regex.Escape(part)).Count;
    }
}
