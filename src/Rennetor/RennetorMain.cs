/*
 * Prepares the process and then runs CsAssembly.exe in a separate application domain.
 * launchRennetor runs the setup steps in a fixed order: NvAPI initialization, the compiler choice,
 * environment variables for the OpenMP thread count, affinity and memory allocator, preloading
 * libiomp5md.dll, LAUNCHER_INI and a per-user registry value. SetCompiler must run before
 * SetEnvironment, because the hardware queries that SetEnvironment makes find cssystemutil.dll
 * through the static compiler field. Settings come from command-line options first, then from a
 * rennetor.prefs file, then from existing environment variables, and last from native hardware
 * queries.
 */
namespace Rennetor
{
    using daldevel.Properties;
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// Run mode class containing a main function.
    /// </summary>
    public class RennetorMain
    {
        /// <summary>
        /// Holds the compiler name from the command line, or null when none was given. When set, it
        /// selects a lib\win64_&lt;name&gt; folder for cssystemutil.dll.
        /// </summary>
        static string compiler;
        // kernel32
        [DllImport("kernel32", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllName);

        [DllImport("kernel32", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string functionName);

        [DllImport("kernel32", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Main entry point.
        /// </summary>
        /// <param name="args">Arguments</param>
        [STAThread]
        [SecurityPermissionAttribute(SecurityAction.Demand, ControlAppDomain = true)]
        static void Main(string[] args)
        {
            RennetorMain.launchRennetor(args);
        }

        public static void launchRennetor(string[] args)
        {
            NvAPI.Initialize(args);
            SetCompiler(args);
            SetEnvironment(args);
            LoadOpenMPLib();
            SetLauncherIni(args);
            SetBrowserEmulationFeatureControlKey();

            // The config file is taken from this assembly's folder, while the new domain's base is
            // the parent of the current base directory; for example, a base of C:\app\bin\win64\
            // gives C:\app\bin.
            string driverLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AppDomainSetup mySetup = new AppDomainSetup();
            mySetup.ConfigurationFile = driverLocation + @"\CsAssembly.exe.config";
            string newBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo parentDir = new DirectoryInfo(newBaseDir);
            mySetup.ApplicationBase = parentDir.Parent.FullName;

            AppDomain runDomain = AppDomain.CreateDomain("AD RENNETOR", null, mySetup);
            // The handler is registered on the launcher's domain, so it runs at process exit. It
            // reads the "tempdir" value that the child domain may have stored with SetData. It
            // resets the attributes of the folder and everything in it, so that read-only entries
            // do not make Delete throw, and then removes the whole tree. Errors are swallowed so
            // they cannot surface during shutdown.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler((s, e) =>
            {
                string td = runDomain.GetData("tempdir") as string;
                if (td != null && Directory.Exists(td))
                {
                    try
                    {
                        DirectoryInfo di = new DirectoryInfo(td);
                        di.Attributes = FileAttributes.Normal;
                        foreach (var fsi in di.GetFileSystemInfos("*", SearchOption.AllDirectories))
                        {
                            fsi.Attributes = FileAttributes.Normal;
                        }
                        di.Delete(true);
                    }
                    catch (Exception) { }
                }
            });

            // This is set on the process environment before the child assembly starts, so code in
            // the new domain, which shares the process, sees it.
            System.Environment.SetEnvironmentVariable("RENNETOR_MPHCLIENT_MODE", "on");

            // Runs the child assembly's entry point synchronously and passes it the launcher's
            // arguments unchanged.
            runDomain.ExecuteAssembly(newBaseDir + @"\CsAssembly.exe", args);
        }

        /// <summary>
        /// Writes a DWORD named after this domain's friendly name under the current user's
        /// FEATURE_BROWSER_EMULATION key, creating the key if needed. A failed write is ignored.
        /// </summary>
        private static void SetBrowserEmulationFeatureControlKey()
        {
            string keyName = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                string appName = AppDomain.CurrentDomain.FriendlyName;
                try
                {
                    key.SetValue(appName, (UInt32)11000, RegistryValueKind.DWord);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Accepts either "-compiler NAME" or "-Dcs.compiler=NAME", and the first match wins. For
        /// example, the arguments {-compiler, vc} set compiler to vc, while a trailing -compiler
        /// with nothing after it leaves compiler null.
        /// </summary>
        private static void SetCompiler(string[] args)
        {
            bool setComp = false;
            foreach (string s in args)
            {
                if (setComp)
                {
                    compiler = s;
                    return;
                }

                if (s.Equals("-compiler"))
                {
                    setComp = true;
                }

                if (s.StartsWith("-Dcs.compiler="))
                {
                    compiler = s.Replace("-Dcs.compiler=", "");
                    return;
                }
            }
        }

        /// <summary>
        /// Exports the argument that follows either ini flag as LAUNCHER_INI. Without such a pair,
        /// the variable keeps its current value.
        /// </summary>
        private static void SetLauncherIni(string[] args)
        {
            bool setIni = false;
            foreach (string s in args)
            {
                if (setIni)
                {
                    Environment.SetEnvironmentVariable("LAUNCHER_INI", s);
                    return;
                }

                if (s.Equals("--launcher.ini") || s.Equals("-comsolinifile"))
                {
                    setIni = true;
                }
            }
        }

        /// <summary>
        /// Swaps \bin\ for \lib\ in the base directory and, when a compiler is set, swaps
        /// lib\win64\ for lib\win64_&lt;compiler&gt;\. For example, C:\app\bin\win64\ with compiler
        /// vc gives C:\app\lib\win64_vc\cssystemutil.dll. Paths without those segments pass through
        /// unchanged.
        /// </summary>
        private static string GetSystemUtilLib()
        {
            string path = Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName.Replace("\\bin\\", "\\lib\\"), "cssystemutil.dll");
            if (compiler != null)
            {
                path = path.Replace(@"lib\win64\", @"lib\win64_" + compiler + @"\");
            }
            return path;
        }

        /// <summary>
        /// Loads the library by full path from the base directory and keeps it loaded for the rest
        /// of the process. A failed load only prints a message.
        /// </summary>
        private static void LoadOpenMPLib()
        {
            IntPtr errChk = LoadLibrary(Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName, "libiomp5md.dll"));
            if (errChk == IntPtr.Zero)
            {
                Console.WriteLine(@"libiomp5md.dll not found.");
            }
        }

        /// <summary>
        /// This is the signature used to call the export of the same name from cssystemutil.dll,
        /// bound by name with GetProcAddress.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int getNumberOfProcessors();

        /// <summary>
        /// On OS major version 6 and later, asks cssystemutil.dll for the processor count; older
        /// systems, a missing library or a missing export fall back to Environment.ProcessorCount.
        /// The larger of the two values is returned, so the native value can only raise the count.
        /// The library is freed after each call.
        /// </summary>
        private static int GetNumberOfProcessors()
        {
            if (Environment.OSVersion.Version.Major <= 5)
            {
                return Environment.ProcessorCount;
            }

            IntPtr p = LoadLibrary(GetSystemUtilLib());
            if (p == IntPtr.Zero)
            {
                return Environment.ProcessorCount;
            }
            IntPtr f = GetProcAddress(p, @"getNumberOfProcessors");
            if (f == IntPtr.Zero)
            {
                FreeLibrary(p);
                return Environment.ProcessorCount;
            }
            getNumberOfProcessors func = Marshal.GetDelegateForFunctionPointer(f, typeof(getNumberOfProcessors)) as getNumberOfProcessors;
            int pnum = func();
            FreeLibrary(p);
            return Math.Max(pnum, Environment.ProcessorCount);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int getNumberOfGroups();

        /// <summary>
        /// Uses the same load, call and free pattern for the processor group count. It falls back
        /// to 1 and never returns less than 1.
        /// </summary>
        private static int GetNumberOfGroups()
        {
            if (Environment.OSVersion.Version.Major <= 5)
            {
                return 1;
            }

            IntPtr p = LoadLibrary(GetSystemUtilLib());
            if (p == IntPtr.Zero)
            {
                return 1;
            }
            IntPtr f = GetProcAddress(p, @"getNumberOfGroups");
            if (f == IntPtr.Zero)
            {
                FreeLibrary(p);
                return 1;
            }
            getNumberOfGroups func = Marshal.GetDelegateForFunctionPointer(f, typeof(getNumberOfGroups)) as getNumberOfGroups;
            int pGroupNum = func();
            FreeLibrary(p);
            return Math.Max(pGroupNum, 1);
        }

        /// <summary>
        /// Returns the value from "-run X" or "-Dcs.run=X" only when runtime mode is on through
        /// "-runtimemode" or "-Dcs.runtimemode=on". If several run options appear, the last one
        /// wins. A "-test" argument returns an empty string as soon as it is reached.
        /// </summary>
        private static string GetRuntimeTemporary(string[] args)
        {
            string runtemp = "";
            bool runtimmode = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (i < args.Length - 1 && "-run" == args[i])
                {
                    runtemp = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.run="))
                {
                    runtemp = args[i].Replace("-Dcs.run=", "");
                }
                if ("-runtimemode" == args[i])
                {
                    runtimmode = true;
                }
                if (args[i].StartsWith("-Dcs.runtimemode=on"))
                {
                    runtimmode = true;
                }
                if ("-test" == args[i])
                {
                    return "";
                }
            }
            if (runtimmode)
            {
                return runtemp;
            }
            return "";
        }

        /// <summary>
        /// Any nonzero native result counts as hyper-threading. An old OS, a missing library or a
        /// missing export gives false.
        /// </summary>
        private static bool IsHyperThread()
        {
            if (Environment.OSVersion.Version.Major <= 5)
            {
                return false;
            }

            IntPtr p = LoadLibrary(GetSystemUtilLib());
            if (p == IntPtr.Zero)
            {
                return false;
            }
            IntPtr f = GetProcAddress(p, @"isHyperThread");
            if (f == IntPtr.Zero)
            {
                FreeLibrary(p);
                return false;
            }
            isHyperThread func = Marshal.GetDelegateForFunctionPointer(f, typeof(isHyperThread)) as isHyperThread;
            int isHT = func();
            FreeLibrary(p);
            return (isHT != 0);
        }

        /// <summary>
        /// Gets the NUMA node count from the native library. The result is at least 1, and every
        /// fallback path returns 1.
        /// </summary>
        private static int GetNumberOfNUMANodes()
        {
            if (Environment.OSVersion.Version.Major <= 5)
            {
                return 1;
            }

            IntPtr p = LoadLibrary(GetSystemUtilLib());
            if (p == IntPtr.Zero)
            {
                return 1;
            }
            IntPtr f = GetProcAddress(p, @"getNumberOfNUMANodes");
            if (f == IntPtr.Zero)
            {
                FreeLibrary(p);
                return 1;
            }
            getNumberOfNUMANodes func = Marshal.GetDelegateForFunctionPointer(f, typeof(getNumberOfNUMANodes)) as getNumberOfNUMANodes;
            int pNUMANum = func();
            FreeLibrary(p);
            return Math.Max(pNUMANum, 1);
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int isHyperThread();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int getNumberOfNUMANodes();

        /// <summary>
        /// Scans rennetor.prefs for "name=value" lines. The value is returned only if a matching
        /// "...active" line starts with "on"; otherwise the result is null.
        /// </summary>
        private static string GetPreference(string prefsDir, string prefName)
        {
            bool act = false;
            string value = null;
            try
            {
                FileInfo fileinfo = new FileInfo(prefsDir + @"\rennetor.prefs");
                if (fileinfo.Exists)
                {
                    using (StreamReader str = new StreamReader(fileinfo.FullName))
                    {
                        string line = null;
                        while ((line = str.ReadLine()) != null)
                        {
                            // The "active" line is tested first because it also contains the plain
                            // name. The value kept is the text between the first and second "=",
                            // and later lines override earlier ones. A matching line without "="
                            // throws, and the catch then stops reading but keeps what was already
                            // found. For example, "...numberofprocessorsactive=on" together with
                            // "...numberofprocessors=4" gives "4".
                            if (line.Contains(prefName + "active"))
                            {
                                act = line.Split('=')[1].StartsWith("on");
                            }
                            else if (line.Contains(prefName))
                            {
                                value = line.Split('=')[1];
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            if (!act)
            {
                value = null;
            }
            return value;
        }

        /// <summary>
        /// Every option is checked against each argument in both its "-name value" and
        /// "-Dcs.name=value" forms, so the last occurrence wins. Missing options fall back to
        /// rennetor.prefs in the prefs folder, whose default is the user profile's .rennetor\v55,
        /// then to environment variables, then to hardware queries.
        /// </summary>
        public static void SetEnvironment(string[] args)
        {
            string DefaultPrefsDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rennetor"), "v55");
            string prefsDir = DefaultPrefsDir;
            string np = null;
            string nnsock = null;
            string nnhost = null;
            string modeStr = null;
            // This is seeded from the environment, so a command-line option overrides it when
            // present; the same holds for processNode.
            string mpdebugStr = Environment.GetEnvironmentVariable("RENNETOR_MP_DEBUG");
            string mkldynamicStr = null;
            string processNode = Environment.GetEnvironmentVariable("RENNETOR_NUM_NUMAFIRST");
            string fakecaddir = null;
            string cslogfile = null;
            string allocator = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (i < args.Length - 1 && "-np" == args[i])
                {
                    np = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.np="))
                {
                    np = args[i].Replace("-Dcs.np=", "");
                }

                if (i < args.Length - 1 && "-nnhost" == args[i])
                {
                    nnhost = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.nnhost="))
                {
                    nnhost = args[i].Replace("-Dcs.nnhost=", "");
                }


                if (i < args.Length - 1 && "-mpmode" == args[i])
                {
                    modeStr = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.mpmode="))
                {
                    modeStr = args[i].Replace("-Dcs.mpmode=", "");
                }
                if (i < args.Length - 1 && "-numasets" == args[i])
                {
                    nnsock = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.numasets="))
                {
                    nnsock = args[i].Replace("-Dcs.numasets=", "");
                }
                if (i < args.Length - 1 && "-mpdebug" == args[i])
                {
                    mpdebugStr = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.mpdebug="))
                {
                    mpdebugStr = args[i].Replace("-Dcs.mpdebug=", "");
                }

                if (i < args.Length - 1 && "-mkldynamic" == args[i])
                {
                    mkldynamicStr = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.mkldynamic="))
                {
                    mkldynamicStr = args[i].Replace("-Dcs.mkldynamic=", "");
                }

                if (i < args.Length - 1 && "-numafirst" == args[i])
                {
                    processNode = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.numafirst="))
                {
                    processNode = args[i].Replace("-Dcs.numafirst=", "");
                }

                if (i < args.Length - 1 && "-prefsdir" == args[i])
                {
                    prefsDir = args[i + 1];
                }
                if (args[i].StartsWith("-Dcs.prefsdir="))
                {
                    prefsDir = args[i].Replace("-Dcs.prefsdir=", "");
                }
                if (args[i].StartsWith("-Dcs.fakecaddir="))
                {
                    fakecaddir = args[i].Replace("-Dcs.fakecaddir=", "");
                }
                if (args[i].StartsWith("-Dcs.fakecadlogfile="))
                {
                    cslogfile = args[i].Replace("-Dcs.fakecadlogfile=", "");
                }
                if (args[i].StartsWith("-Dcs.alloc="))
                {
                    allocator = args[i].Replace("-Dcs.alloc=", "");
                }
                if (i < args.Length - 1 && args[i].Equals("-alloc"))
                {
                    allocator = args[i + 1];
                }
            }

            if (np == null)
            {
                np = GetPreference(prefsDir, "cluster.processor.numberofprocessors");
            }
            if (np != null && np.Length > 0)
            {
                Environment.SetEnvironmentVariable("OMP_NUM_THREADS", np);
            }
            else
            {
                // With no explicit count, RENNETOR_NUM_THREADS is copied into OMP_NUM_THREADS when
                // it is set. Otherwise an existing OMP_NUM_THREADS is kept, and a count is
                // computed only when that is also empty. In every case np ends up as the
                // OMP_NUM_THREADS value, which the later Int32.Parse calls need to be numeric.
                string ompNumThreads = System.Environment.GetEnvironmentVariable("RENNETOR_NUM_THREADS");
                if (ompNumThreads != null && ompNumThreads.Length > 0)
                {
                    Environment.SetEnvironmentVariable("OMP_NUM_THREADS", ompNumThreads);
                    Environment.SetEnvironmentVariable("RENNETOR_NO_OMP_WARN", "1");
                }
                ompNumThreads = Environment.GetEnvironmentVariable("OMP_NUM_THREADS");
                if (ompNumThreads == null || ompNumThreads.Length == 0)
                {
                    // CCP_NODES is read as space-separated pairs of host name and count, and the
                    // count after this machine's name gives the number of processes sharing the
                    // host; for example, "HOSTA 2 HOSTB 4" on HOSTB gives 4. Without CCP_NODES,
                    // the -nnhost value is used instead, and the result is at least 1 either way.
                    string ccpNodes = Environment.GetEnvironmentVariable("CCP_NODES");
                    int nodesOnSameHost = 1;
                    if (ccpNodes != null)
                    {
                        string[] machines = ccpNodes.Split(' ');

                        for (int i = 0; i < machines.Length - 1; i++)
                        {
                            if (machines[i] == System.Environment.MachineName)
                            {
                                nodesOnSameHost = int.Parse(machines[i + 1]);
                                nodesOnSameHost = Math.Max(1, nodesOnSameHost);
                            }
                        }
                    }
                    else if (nnhost != null)
                    {
                        nodesOnSameHost = int.Parse(nnhost);
                        nodesOnSameHost = Math.Max(1, nodesOnSameHost);
                    }

                    // Processors are split evenly among the processes on the host and halved under
                    // hyper-threading. For example, 32 processors, 2 processes and hyper-threading
                    // give 16 and then 8 threads; any result below 1 becomes 1.
                    int nProcsPerNode = (GetNumberOfProcessors() / nodesOnSameHost);
                    nProcsPerNode = IsHyperThread() ? (nProcsPerNode / 2) : nProcsPerNode; // for Hyper-thread
                    nProcsPerNode = (nProcsPerNode > 1) ? nProcsPerNode : 1;

                    ompNumThreads = nProcsPerNode.ToString();
                    Environment.SetEnvironmentVariable("OMP_NUM_THREADS", ompNumThreads);
                    Environment.SetEnvironmentVariable("RENNETOR_NO_OMP_WARN", "1");
                }
                np = ompNumThreads;
            }

            // With more than one processor group, the number of NUMA sets is the thread count
            // divided by the cores per group, rounded up. For example, 2 groups of 64 logical
            // processors with hyper-threading give 32 cores per group, so 40 threads give
            // 1+39/32=2. The mode or socket settings below may replace this value.
            int nNUMA = 1;
            int processorstart = -1;
            int nGroup = GetNumberOfGroups();
            if (nGroup > 1)
            {
                int nprocPerNUMA = Math.Max(1, GetNumberOfProcessors() / ((IsHyperThread() ? 2 : 1) * nGroup));
                int ncores = Math.Max(1, System.Int32.Parse(np));
                if (ncores > nprocPerNUMA)
                {
                    nNUMA = Math.Max(1, 1 + (ncores - 1) / nprocPerNUMA);
                }
            }
            // processorstart stays -1 when no first-NUMA index is given. A value of 0 or more asks
            // for an explicit affinity list even with a single set.
            if (processNode != null)
            {
                processorstart = System.Int32.Parse(processNode);
            }
            if (modeStr == null)
            {
                modeStr = Environment.GetEnvironmentVariable("RENNETOR_MP_MODE");
            }
            // A preset KMP_LIBRARY or KMP_BLOCKTIME is never overwritten. Throughput mode picks
            // the throughput library, while turnaround, owner and no mode at all pick turnaround,
            // each with a block time of 200. An unrecognized mode sets neither variable. Owner
            // mode also takes nNUMA from the native node count.
            if (modeStr != null)
            {
                if (modeStr == "throughput")
                {
                    if (Environment.GetEnvironmentVariable("KMP_LIBRARY") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_LIBRARY", "throughput");
                    }
                    if (Environment.GetEnvironmentVariable("KMP_BLOCKTIME") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_BLOCKTIME", "200");
                    }
                }
                else if (modeStr == "turnaround")
                {
                    if (Environment.GetEnvironmentVariable("KMP_LIBRARY") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_LIBRARY", "turnaround");
                    }
                    if (Environment.GetEnvironmentVariable("KMP_BLOCKTIME") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_BLOCKTIME", "200");
                    }
                }
                else if (modeStr == "owner")  // NUMA-owner-compute
                {
                    if (Environment.GetEnvironmentVariable("KMP_LIBRARY") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_LIBRARY", "turnaround");
                    }
                    if (Environment.GetEnvironmentVariable("KMP_BLOCKTIME") == null)
                    {
                        Environment.SetEnvironmentVariable("KMP_BLOCKTIME", "200");
                    }
                    nNUMA = GetNumberOfNUMANodes();
                }
            }
            else
            {
                if (Environment.GetEnvironmentVariable("KMP_LIBRARY") == null)
                {
                    Environment.SetEnvironmentVariable("KMP_LIBRARY", "turnaround");
                }
                if (Environment.GetEnvironmentVariable("KMP_BLOCKTIME") == null)
                {
                    Environment.SetEnvironmentVariable("KMP_BLOCKTIME", "200");
                }
            }

            // The socket count comes from -numasets, then the prefs file, then RENNETOR_NUM_NUMA.
            // When found, it replaces any NUMA count chosen above, including the one from owner
            // mode.
            if (nnsock == null)
            {
                nnsock = GetPreference(prefsDir, "cluster.processor.numberofsockets");
            }
            if (nnsock != null)
            {
                nNUMA = Int32.Parse(nnsock);
            }
            else
            {
                nnsock = Environment.GetEnvironmentVariable("RENNETOR_NUM_NUMA");
                if (nnsock != null)
                {
                    nNUMA = Int32.Parse(nnsock);
                }
                else
                {
                    // The threads, doubled under hyper-threading, are spread over nodes of
                    // nprocPerNUMA processors, and the split is adopted only when it needs every
                    // node. For example, 4 nodes of 16 processors give min(1+127/16, 4)=4 for 64
                    // threads, so that split is adopted and exported. With 20 threads only 3 of
                    // the 4 nodes are needed, so nNUMA keeps its earlier value.
                    int num = GetNumberOfNUMANodes();
                    nnsock = num.ToString();
                    if (num > 1)
                    {
                        int nprocPerNUMA = Math.Max(1, GetNumberOfProcessors() / num);
                        int nSockTmp = Math.Min(1 + ((Int32.Parse(np) * (IsHyperThread() ? 2 : 1)) - 1) / nprocPerNUMA, num);
                        if (nSockTmp > 1 && nSockTmp == num)
                        {
                            nNUMA = nSockTmp;
                            nnsock = nSockTmp.ToString();
                            Environment.SetEnvironmentVariable("RENNETOR_NUM_NUMA", nnsock);
                        }
                    }
                }
            }
            if (nNUMA > Int32.Parse(np))
            {
                nNUMA = Int32.Parse(np);
            }
            string kmpAffinity = Environment.GetEnvironmentVariable("KMP_AFFINITY");
            // A list is built only when KMP_AFFINITY is unset or exactly "verbose", and "verbose"
            // is kept as a prefix. Any other value is left in place, and kmpAffinity carries it to
            // the warning step.
            if (kmpAffinity == null || "verbose" == kmpAffinity)
            {
                kmpAffinity = kmpAffinity == null ? "" : kmpAffinity + ",";
                if (nNUMA > 1 || processorstart >= 0)
                {
                    processorstart = (processorstart >= 0) ? processorstart : 0;
                    int ncores = Int32.Parse(np);
                    // Threads are split into nNUMA sets of ncorePerNUMA threads, rounded up, and
                    // each set gets nprocPerNUMA logical processors, twice as many under
                    // hyper-threading. A processorstart of s shifts thread numbering to
                    // s*ncorePerNUMA and processor numbering to s*nprocPerNUMA.
                    int ncorePerNUMA = 1 + ((ncores - 1) / nNUMA);
                    int nprocPerNUMA = ncorePerNUMA;
                    if (IsHyperThread())
                    {
                        nprocPerNUMA = 2 * ncorePerNUMA;
                    }
                    // When each set holds a single thread, no list is built and KMP_AFFINITY keeps
                    // its earlier value.
                    if (ncorePerNUMA > 1)
                    {
                        int processorStartFrom = processorstart * ncorePerNUMA;
                        int processorStartTo = processorstart * nprocPerNUMA;
                        int processorEndFrom = processorStartFrom + ncores;
                        int processorEndTo = processorStartTo + ((IsHyperThread() ? 2 : 1) * ncores);

                        // Processor numbers are mapped onto 64-wide group slots, so when groups
                        // hold fewer than 64 processors, numbers past a group's end skip the
                        // unused slots. For example, 2 groups of 48 give procoffset 16, so logical
                        // processor 48 is written as 64.
                        int procTypeEachNUMA = 64;
                        int procoffset = 0;
                        if (nGroup > 1)
                        {
                            procTypeEachNUMA = Math.Min(64, GetNumberOfProcessors() / nGroup);
                            procoffset = 64 - procTypeEachNUMA;
                        }
                        int newprocoffset = 0;
                        int nextGroupStart = procTypeEachNUMA;
                        // A start beyond the first group moves the offset and the next boundary to
                        // the group that holds it; for example, a start of 100 with groups of 48
                        // gives offset 32 and next boundary 144.
                        if (procTypeEachNUMA <= processorStartTo)
                        {
                            int procgnum = processorStartTo / procTypeEachNUMA;
                            newprocoffset = procoffset * procgnum;
                            nextGroupStart = procTypeEachNUMA * (procgnum + 1);
                        }

                        // Each set writes its processor range as one braced list, repeated once
                        // per thread in the set. The comma test compares against processorEndFrom,
                        // the end of all threads, so commas also separate consecutive sets. For
                        // example, 4 threads in 2 sets without hyper-threading give
                        // proclist=[{0,1},{0,1},{2,3},{2,3}].
                        kmpAffinity = kmpAffinity + "granularity=fine,proclist=[";
                        for (int i = processorstart; i < nNUMA + processorstart; i++)
                        {
                            string tempStr = "";
                            for (int j = processorStartTo; j < Math.Min(processorStartTo + nprocPerNUMA, processorEndTo); j++)
                            {
                                if (j == nextGroupStart)
                                {
                                    newprocoffset += procoffset;
                                    nextGroupStart += procTypeEachNUMA;
                                }
                                tempStr = tempStr + System.Convert.ToString(j + newprocoffset);
                                if (j < Math.Min(processorStartTo + nprocPerNUMA, processorEndTo) - 1)
                                {
                                    tempStr = tempStr + ",";
                                }
                            }
                            string procList = "{" + tempStr + "}";
                            tempStr = "";
                            for (int j = processorStartFrom; j < Math.Min(processorStartFrom + ncorePerNUMA, processorEndFrom); j++)
                            {
                                tempStr = tempStr + procList;
                                if (j < processorEndFrom - 1)
                                {
                                    tempStr = tempStr + ",";
                                }
                            }
                            kmpAffinity = kmpAffinity + tempStr;
                            processorStartFrom += ncorePerNUMA;
                            processorStartTo += nprocPerNUMA;
                        }
                        kmpAffinity = kmpAffinity + "],explicit";
                        // Keeps the value under the 32767-character limit that Windows puts on an
                        // environment variable. A longer list is dropped, and the existing
                        // KMP_AFFINITY is read back for the warning step.
                        if (kmpAffinity.Length <= 32700)
                        {
                            Environment.SetEnvironmentVariable("KMP_AFFINITY", kmpAffinity);
                        }
                        else
                        {
                            kmpAffinity = Environment.GetEnvironmentVariable("KMP_AFFINITY");
                            kmpAffinity = kmpAffinity == null ? "" : kmpAffinity;
                        }
                    }
                }
            }

            // Unless mpdebug is "kmp", "nowarnings" is set or prepended when absent anywhere,
            // case-insensitively, and KMP_WARNINGS defaults to 0. With "kmp", "warnings" is added
            // unless it is already a whole comma-separated item, and KMP_WARNINGS defaults to 1.
            if ("kmp" != mpdebugStr)
            {
                if (kmpAffinity.Length == 0)
                {
                    Environment.SetEnvironmentVariable("KMP_AFFINITY", "nowarnings");
                }
                else if (!kmpAffinity.ToLowerInvariant().Contains("nowarnings"))
                {
                    Environment.SetEnvironmentVariable("KMP_AFFINITY", "nowarnings," + kmpAffinity);
                }
                if (Environment.GetEnvironmentVariable("KMP_WARNINGS") == null)
                {
                    Environment.SetEnvironmentVariable("KMP_WARNINGS", "0");
                }
            }
            else
            {
                if (kmpAffinity.Length == 0)
                {
                    Environment.SetEnvironmentVariable("KMP_AFFINITY", "warnings");
                }
                else if (!("," + kmpAffinity.ToLowerInvariant() + ",").Contains(",warnings,"))
                {
                    Environment.SetEnvironmentVariable("KMP_AFFINITY", "warnings," + kmpAffinity);
                }
                if (Environment.GetEnvironmentVariable("KMP_WARNINGS") == null)
                {
                    Environment.SetEnvironmentVariable("KMP_WARNINGS", "1");
                }
            }
            if (mkldynamicStr != null)
            {
                // The value is upper-cased, so "true" becomes "TRUE".
                Environment.SetEnvironmentVariable("MKL_DYNAMIC", mkldynamicStr.ToUpperInvariant());
            }

            if (fakecaddir != null)
            {
                Environment.SetEnvironmentVariable("CSFAKECADDIR", fakecaddir);
            }
            if (cslogfile != null)
            {
                Environment.SetEnvironmentVariable("CSFAKECADLOGFILE", cslogfile);
            }

            // Without an option, the prefs file or ALLOCATOR decides; failing both, fewer than 8
            // threads choose native and 8 or more choose scalable. ITBB_LEVEL is set only for
            // these two names, so any other allocator value leaves it unchanged.
            if (allocator == null)
            {
                allocator = GetPreference(prefsDir, "cluster.processor.alloc");
            }
            if (allocator == null)
            {
                allocator = Environment.GetEnvironmentVariable("ALLOCATOR");
                if (allocator == null)
                {
                    if (Int32.Parse(np) < 8)
                        allocator = "native";
                    else
                        allocator = "scalable";
                }
            }
            Environment.SetEnvironmentVariable("ALLOCATOR", allocator);
            if ("native" == allocator)
            {
                Environment.SetEnvironmentVariable("ITBB_LEVEL", "off");
            }
            else if ("scalable" == allocator)
            {
                Environment.SetEnvironmentVariable("ITBB_LEVEL", "array");
            }
        }
    }
}
