using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MotoFirstPerson.Tests
{
    // Runs the stand-in game as its own process (the mod keeps static state), loading the mod from Mods/ as
    // MelonLoader does. Its world: the seat 0.8 up and 0.2 back on the vehicle, the head bone 0.72 above it and
    // 0.04 forward, two small enabled renderers at the head.
    internal static class StandInGame
    {
        private static readonly string Bin = AppContext.BaseDirectory;

        public static string Folder(string cfg = null, bool chassis = false)
        {
            string dir = Directory.CreateTempSubdirectory("mfp").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Mods"));
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            foreach (string dll in chassis ? new[] { "MotoFirstPerson.dll", "Chassis.dll" } : new[] { "MotoFirstPerson.dll" })
                File.Copy(Path.Combine(Bin, dll), Path.Combine(dir, "Mods", dll));
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), "[MotoFirstPerson]\n" + cfg.Replace(";", "\n"));
            return dir;
        }

        // Commands are separated by ';'. Returns the output lines.
        public static string[] RunIn(string dir, string commands)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Bin, "Game.dll")}\"")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using Process p = Process.Start(start);
            p.StandardInput.Write(commands.Replace(";", "\n") + "\n");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public static string[] Run(string commands, string cfg = null, bool chassis = false) => RunIn(Folder(cfg, chassis), commands);

        public static string[] Frames(string[] output) => output.Where(l => l.StartsWith("lens ")).ToArray();

        // The lens position, forward and up of a frame line (or from its forward on), each within 0.002.
        public static void Near(float[] expected, string frame)
        {
            float[] lens = Regex.Matches(frame, @"-?\d+\.\d+").Take(9).Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(expected[i] - lens[i]) < 0.002f, $"{string.Join(" ", expected)} vs {frame}");
        }

        public static void Forward(float[] expected, string frame) => Near(expected, frame.Substring(frame.IndexOf("forward")));

        public const string Off = "near 0.3 DisableHead False shadow-only 0";
    }
}
