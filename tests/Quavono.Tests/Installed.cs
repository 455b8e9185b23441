using System;
using System.Diagnostics;
using System.IO;

namespace Quavono.Tests
{
    /// <summary>
    /// A built program copied into a temporary install folder and run there as a process, with
    /// its ApplicationData and LocalApplicationData (XDG_CONFIG_HOME, XDG_DATA_HOME) in the same
    /// temporary root.
    /// </summary>
    sealed class Installed : IDisposable
    {
        public Installed(string project, string installFolder = "app")
        {
            // This assembly's tests/Quavono.Tests/bin/<configuration>/net10.0 stands beside the
            // program's <project>/bin/<configuration>/net10.0.
            var built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Quavono.Tests"), project);
            Root = Directory.CreateTempSubdirectory("quavono-").FullName;
            Dir = Directory.CreateDirectory(Path.Combine(Root, installFolder)).FullName;
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // A record left by a run by hand in the build folder is no record of this install.
            File.Delete(Path.Combine(Dir, "app-args.txt"));
        }

        public string Root { get; }

        public string Dir { get; }

        public string ConfigHome => Path.Combine(Root, "config");

        public string DataHome => Path.Combine(Root, "data");

        public (int Code, string Out) Run(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Dir, dll));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["XDG_CONFIG_HOME"] = ConfigHome;
            info.Environment["XDG_DATA_HOME"] = DataHome;
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
