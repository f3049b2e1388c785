/*
 * Disabling parallel runs is needed because every test rewrites process-wide environment
 * variables. xUnit builds a new instance per test, so the field initializers snapshot the
 * variables and create a fresh folder for each test, and Dispose puts both back. Run clears all
 * listed variables, applies the case's NAME=value pairs and calls SetEnvironment with -prefsdir
 * pointing at that folder. A file written by Prefs stays in force for every later Run in the same
 * test, which is why the tests order their cases around it. Hardware lets expected values follow
 * the machine the tests run on.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rennetor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;

    /// <summary>
    /// Calls SetEnvironment as launchRennetor does, with the variables it reads and writes cleared
    /// before each case and restored after each test, and rennetor.prefs in a temporary -prefsdir.
    /// </summary>
    public class SetEnvironmentTests : IDisposable
    {
        /// <summary>
        /// Holds both the inputs SetEnvironment reads and the outputs it writes; LaunchTests clears
        /// the same list in its child process.
        /// </summary>
        internal static readonly string[] Variables =
        {
            "OMP_NUM_THREADS", "RENNETOR_NUM_THREADS", "RENNETOR_NO_OMP_WARN", "CCP_NODES", "RENNETOR_NUM_NUMA",
            "RENNETOR_NUM_NUMAFIRST", "RENNETOR_MP_MODE", "RENNETOR_MP_DEBUG", "KMP_AFFINITY", "KMP_LIBRARY",
            "KMP_BLOCKTIME", "KMP_WARNINGS", "MKL_DYNAMIC", "CSFAKECADDIR", "CSFAKECADLOGFILE", "ALLOCATOR", "ITBB_LEVEL",
        };

        /// <summary>
        /// Unset variables are stored as null, and setting null in Dispose removes them again, so
        /// unset entries are restored as well.
        /// </summary>
        readonly Dictionary<string, string> saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            foreach (var v in saved)
            {
                Environment.SetEnvironmentVariable(v.Key, v.Value);
            }
            // The recursive delete also removes the rennetor.prefs written by Prefs.
            Directory.Delete(root, true);
        }

        /// <summary>What the launcher itself consults, through its private hardware queries.</summary>
        internal static T Hardware<T>(string method)
        {
            // The method must be static, non-public and parameterless; if the name is not found
            // GetMethod returns null and the call throws, and a mismatched return type fails the
            // cast.
            return (T)typeof(RennetorMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        void Prefs(params string[] lines)
        {
            // The whole file is overwritten, so lines from an earlier Prefs call no longer apply.
            File.WriteAllLines(Path.Combine(root, "rennetor.prefs"), lines);
        }

        /// <summary>Sets the environment to the given NAME=value pairs (split by ';') only, then runs SetEnvironment.</summary>
        void Run(string environment, params string[] args)
        {
            foreach (string v in Variables)
            {
                Environment.SetEnvironmentVariable(v, null);
            }
            foreach (string pair in environment.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The value is the second '='-separated part, so a case's value must not itself
                // contain '='.
                Environment.SetEnvironmentVariable(pair.Split('=')[0], pair.Split('=')[1]);
            }
            RennetorMain.SetEnvironment(args.Concat(new[] { "-prefsdir", root }).ToArray());
        }

        static string Get(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        [Fact]
        public void ThreadCountComesFromArgumentsThenPrefsThenEnvironmentThenHardware()
        {
            Prefs("cluster.processor.numberofprocessors=6", "cluster.processor.numberofprocessorsactive=on");
            // -np 7 outranks active prefs (6), RENNETOR_NUM_THREADS (5) and OMP_NUM_THREADS (3); a
            // count taken from the arguments leaves RENNETOR_NO_OMP_WARN unset.
            Run("RENNETOR_NUM_THREADS=5;OMP_NUM_THREADS=3", "-np", "7");
            Assert.Equal("7", Get("OMP_NUM_THREADS"));
            Assert.Null(Get("RENNETOR_NO_OMP_WARN"));
            Run("RENNETOR_NUM_THREADS=5", "-Dcs.np=8");
            Assert.Equal("8", Get("OMP_NUM_THREADS"));
            Run("RENNETOR_NUM_THREADS=5");
            Assert.Equal("6", Get("OMP_NUM_THREADS"));

            // With the prefs switched off, RENNETOR_NUM_THREADS outranks OMP_NUM_THREADS and also
            // sets RENNETOR_NO_OMP_WARN to 1; an empty -np value falls through to the environment.
            Prefs("cluster.processor.numberofprocessors=6", "cluster.processor.numberofprocessorsactive=off");
            Run("RENNETOR_NUM_THREADS=5;OMP_NUM_THREADS=3");
            Assert.Equal("5", Get("OMP_NUM_THREADS"));
            Assert.Equal("1", Get("RENNETOR_NO_OMP_WARN"));
            Run("OMP_NUM_THREADS=3", "-np", "");
            Assert.Equal("3", Get("OMP_NUM_THREADS"));
            Assert.Null(Get("RENNETOR_NO_OMP_WARN"));

            // Logical processors are halved under hyper-threading, e.g. 8 become 4, with at least
            // 1.
            int perNode = Hardware<int>("GetNumberOfProcessors") / (Hardware<bool>("IsHyperThread") ? 2 : 1);
            Run("");
            Assert.Equal(Math.Max(1, perNode).ToString(), Get("OMP_NUM_THREADS"));
            Assert.Equal("1", Get("RENNETOR_NO_OMP_WARN"));
            // 100000 processes on one host leave a single thread each; with -nnhost 1 the result
            // is still 1, so the CCP_NODES count for this machine applies.
            Run("", "-nnhost", "100000");
            Assert.Equal("1", Get("OMP_NUM_THREADS"));
            Run("CCP_NODES=" + Environment.MachineName + " 100000", "-nnhost", "1");
            Assert.Equal("1", Get("OMP_NUM_THREADS"));
        }

        [Fact]
        public void NumaSetsPinThreadsThroughKmpAffinityProclist()
        {
            bool ht = Hardware<bool>("IsHyperThread");
            // Four threads in two sets give two threads per set, and each thread gets all
            // processors of its set; shifted starts at the second set.
            string first = ht ? "{0,1,2,3},{0,1,2,3}," : "{0,1},{0,1},";
            string second = ht ? "{4,5,6,7},{4,5,6,7}" : "{2,3},{2,3}";
            string third = ht ? ",{8,9,10,11},{8,9,10,11}" : ",{4,5},{4,5}";
            string pinned = "granularity=fine,proclist=[" + first + second + "],explicit";
            string shifted = "granularity=fine,proclist=[" + second + third + "],explicit";

            Run("", "-np", "4", "-numasets", "2");
            Assert.Equal("nowarnings," + pinned, Get("KMP_AFFINITY"));
            Run("RENNETOR_NUM_NUMA=2", "-np", "4");
            Assert.Equal("nowarnings," + pinned, Get("KMP_AFFINITY"));
            Prefs("cluster.processor.numberofsockets=2", "cluster.processor.numberofsocketsactive=on");
            // Active prefs with two sockets outrank RENNETOR_NUM_NUMA=1.
            Run("RENNETOR_NUM_NUMA=1", "-np", "4");
            Assert.Equal("nowarnings," + pinned, Get("KMP_AFFINITY"));
            // The prefs' two sets hold from here on.

            Run("", "-np", "4", "-numafirst", "1");
            Assert.Equal("nowarnings," + shifted, Get("KMP_AFFINITY"));
            Run("RENNETOR_NUM_NUMAFIRST=1", "-np", "4");
            Assert.Equal("nowarnings," + shifted, Get("KMP_AFFINITY"));

            // With fewer threads than sets no proclist is built.
            Run("", "-np", "2", "-numasets", "4");
            Assert.Equal("nowarnings", Get("KMP_AFFINITY"));
            // verbose is kept ahead of the proclist, while compact replaces it.
            Run("KMP_AFFINITY=verbose", "-np", "4");
            Assert.Equal("nowarnings,verbose," + pinned, Get("KMP_AFFINITY"));
            Run("KMP_AFFINITY=compact", "-np", "4");
            Assert.Equal("nowarnings,compact", Get("KMP_AFFINITY"));
        }

        [Fact]
        public void ModeSetsKmpLibraryAndDebugSetsWarnings()
        {
            // With no mode or debug setting the defaults are turnaround, a block time of 200 and
            // warnings off.
            Run("", "-np", "1");
            Assert.Equal("turnaround", Get("KMP_LIBRARY"));
            Assert.Equal("200", Get("KMP_BLOCKTIME"));
            Assert.Equal("nowarnings", Get("KMP_AFFINITY"));
            Assert.Equal("0", Get("KMP_WARNINGS"));
            Run("", "-np", "1", "-mpmode", "throughput");
            Assert.Equal("throughput", Get("KMP_LIBRARY"));
            Assert.Equal("200", Get("KMP_BLOCKTIME"));
            // -mpmode outranks RENNETOR_MP_MODE, and the owner mode maps to turnaround.
            Run("RENNETOR_MP_MODE=throughput", "-np", "1", "-mpmode", "turnaround");
            Assert.Equal("turnaround", Get("KMP_LIBRARY"));
            Run("RENNETOR_MP_MODE=owner", "-np", "1");
            Assert.Equal("turnaround", Get("KMP_LIBRARY"));
            Assert.Equal("200", Get("KMP_BLOCKTIME"));
            Run("RENNETOR_MP_MODE=throughput", "-np", "1");
            Assert.Equal("throughput", Get("KMP_LIBRARY"));

            Run("", "-np", "1", "-mpdebug", "kmp");
            Assert.Equal("warnings", Get("KMP_AFFINITY"));
            Assert.Equal("1", Get("KMP_WARNINGS"));
            Run("RENNETOR_MP_DEBUG=kmp;KMP_AFFINITY=compact", "-np", "1");
            Assert.Equal("warnings,compact", Get("KMP_AFFINITY"));
            Assert.Equal("1", Get("KMP_WARNINGS"));

            // KMP_ values already in the environment are kept even when -mpmode is given.
            Run("KMP_LIBRARY=serial;KMP_BLOCKTIME=0;KMP_WARNINGS=1", "-np", "1", "-mpmode", "throughput");
            Assert.Equal("serial", Get("KMP_LIBRARY"));
            Assert.Equal("0", Get("KMP_BLOCKTIME"));
            Assert.Equal("1", Get("KMP_WARNINGS"));
        }

        [Fact]
        public void AllocatorComesFromArgumentsThenPrefsThenEnvironmentThenThreadCount()
        {
            // The default switches between 7 and 8 threads: native with ITBB_LEVEL off below it,
            // scalable with array from it on.
            Run("", "-np", "7");
            Assert.Equal("native", Get("ALLOCATOR"));
            Assert.Equal("off", Get("ITBB_LEVEL"));
            Run("", "-np", "8");
            Assert.Equal("scalable", Get("ALLOCATOR"));
            Assert.Equal("array", Get("ITBB_LEVEL"));
            Run("ALLOCATOR=scalable", "-np", "1");
            Assert.Equal("scalable", Get("ALLOCATOR"));

            // Active prefs outrank ALLOCATOR from the environment, -alloc outranks the prefs, and
            // an ITBB_LEVEL already set is kept.
            Prefs("cluster.processor.alloc=scalable", "cluster.processor.allocactive=on");
            Run("ALLOCATOR=native", "-np", "1");
            Assert.Equal("scalable", Get("ALLOCATOR"));
            Run("ITBB_LEVEL=inherited", "-np", "1", "-alloc", "tbb");
            Assert.Equal("tbb", Get("ALLOCATOR"));
            Assert.Equal("inherited", Get("ITBB_LEVEL"));
            // The -Dcs.alloc form also outranks the default that 8 threads would give.
            Run("", "-np", "8", "-Dcs.alloc=native");
            Assert.Equal("native", Get("ALLOCATOR"));
        }

        [Fact]
        public void MklDynamicAndFakeCadSettingsPassThrough()
        {
            // The -mkldynamic value is passed on in upper case, while the two -Dcs.fakecad values
            // are passed through unchanged.
            Run("", "-np", "1", "-mkldynamic", "false", "-Dcs.fakecaddir=/cad", "-Dcs.fakecadlogfile=/cad/log.txt");
            Assert.Equal("FALSE", Get("MKL_DYNAMIC"));
            Assert.Equal("/cad", Get("CSFAKECADDIR"));
            Assert.Equal("/cad/log.txt", Get("CSFAKECADLOGFILE"));
        }
    }
}
