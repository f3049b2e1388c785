/*
 * Looks up one function from nvapi64.dll through its nvapi_QueryInterface export by numeric id,
 * binds it to a delegate and calls it once at startup. Failures while binding are caught and
 * reported on the console, so startup goes on without the library.
 */
namespace Rennetor
{
    using System;
    using System.Runtime.InteropServices;

    internal class NvAPI
    {
        internal enum NvStatus : int
        {
            OK = 0,
            ERROR = -1,
            LIBRARY_NOT_FOUND = -2,
        }

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface")]
        static extern IntPtr nvapi_QueryInterface(uint id);

        /// <summary>
        /// When the id yields a zero pointer, newDelegate is set to null, so callers test for null
        /// instead of catching. Exceptions from loading the library itself still reach the caller.
        /// </summary>
        private static void GetDelegate<T>(uint id, out T newDelegate) where T : class
        {
            IntPtr tempPtr = nvapi_QueryInterface(id);
            if (tempPtr != IntPtr.Zero) {
                newDelegate = Marshal.GetDelegateForFunctionPointer(tempPtr, typeof(T)) as T;
            }
            else {
                newDelegate = null;
            }
        }

        private delegate NvStatus NvAPI_InitializeDelegate();

        private static NvAPI_InitializeDelegate NvAPI_Initialize;

        public static void Initialize(string[] args)
        {
            bool isdebug = false;
            foreach (String arg in args) {
                // This is a substring test, so any argument that contains the flag turns on the
                // extra messages.
                if(arg.Contains("-nvapidebug")) {
                    isdebug = true;
                    break;
                }
            }
            try
            {
                GetDelegate(0x0150E828, out NvAPI_Initialize);
            }
            catch (DllNotFoundException)
            {
                if (isdebug)
                {
                    Console.WriteLine("nvapi64.dll is not found.");
                }
            }
            catch (EntryPointNotFoundException)
            {
                Console.WriteLine("nvapi_QueryInterface entry point is not found.");
            }
            catch (ArgumentNullException)
            {
                Console.WriteLine("Failed to query nvapi interfaces.");
            }
            catch
            {
                Console.WriteLine("Unknown exception when NvAPI_Initialize");
            }
            // The field stays null when binding threw or the id was not found, and then the call
            // is skipped.
            if (NvAPI_Initialize != null)
            {
                if (NvAPI_Initialize() == NvStatus.OK)
                {
                    if (isdebug)
                    {
                        Console.WriteLine("NvAPI_Initialize is OK.");
                    }
                }
                else
                {
                    Console.WriteLine("Failed to NvAPI_Initialize.");
                }
            }
        }
    }
}
