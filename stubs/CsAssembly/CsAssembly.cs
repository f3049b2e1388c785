// Stand-in for CsAssembly.exe, the main application that the launcher runs in its AppDomain
// "AD RENNETOR": it prints what the launcher handed it, one NAME=value a line, and publishes a
// temporary folder as "tempdir" for the launcher's exit handler to delete.
namespace CsAssembly
{
    using System;
    using System.IO;

    public class Program
    {
        static readonly string[] Variables =
        {
            "OMP_NUM_THREADS", "RENNETOR_NO_OMP_WARN", "RENNETOR_NUM_NUMA", "KMP_AFFINITY", "KMP_LIBRARY",
            "KMP_BLOCKTIME", "KMP_WARNINGS", "MKL_DYNAMIC", "CSFAKECADDIR", "CSFAKECADLOGFILE", "ALLOCATOR",
            "ITBB_LEVEL", "LAUNCHER_INI", "RENNETOR_MPHCLIENT_MODE",
        };

        static void Main(string[] args)
        {
            Console.WriteLine("FRIENDLY_NAME=" + AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine("BASE_DIRECTORY=" + AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("ARGS=" + string.Join(" ", args));
            foreach (string name in Variables)
            {
                Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "csassembly-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            File.WriteAllText(Path.Combine(tempDir, "session.txt"), "CsAssembly stand-in\n");
            AppDomain.CurrentDomain.SetData("tempdir", tempDir);
            Console.WriteLine("TEMPDIR=" + tempDir);
        }
    }
}
