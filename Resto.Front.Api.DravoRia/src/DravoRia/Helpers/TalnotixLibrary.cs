/*
 * Loads the driver DLL at run time, turns its exports into delegates by name, and frees the module
 * on Dispose. Load must run before GetFunction, because the handle stays zero until then.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Resto.Front.Api.DravoRia.Helpers
{
    sealed class TalnotixLibrary : IDisposable
    {
        readonly LibraryPatchPlugin _libraryPatchPlugin = new LibraryPatchPlugin();
        IntPtr _handle;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(
            IntPtr hModule,
            string procName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        const Int32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Int32 FormatMessage(Int32 dwFlags, IntPtr lpSource, Int32 dwMessageId, Int32 dwLanguageId, StringBuilder lpBuffer, Int32 nSize, IntPtr Arguments);

        public void Load(string lpFileName)
        {
            // Points the DLL search path at the lib folder so that libraries the driver depends on
            // are found there. A failure is only written to the console, and loading still goes
            // ahead.
            if (!SetDllDirectory(_libraryPatchPlugin.DerectoryLib))
            {
                int errorCode = Marshal.GetLastWin32Error();
                Console.WriteLine(string.Format("SetDllDirectory failed. Win32Error={0}: {1}", errorCode, Win32Message(errorCode)));
            }
            _handle = LoadLibrary(lpFileName);

            if (_handle == IntPtr.Zero)
            {
                throw new Exception("Cannot load bridezo.dll");
            }
        }

        /// <summary>
        /// T must be a delegate type that matches the export's signature; an export that is not
        /// found throws an exception naming the function.
        /// </summary>
        public T GetFunction<T>(string functionName) where T : Delegate
        {
            IntPtr address = GetProcAddress(_handle, functionName);
            if (address == IntPtr.Zero)
            {
                throw new Exception("Function " + functionName + " not found");
            }
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        private static String Win32Message(int err)
        {
            var buf = new StringBuilder(1024);
            // Language id 0 lets the system choose the message language; Trim removes the line
            // break that system messages end with.
            FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, err, 0, buf, buf.Capacity, IntPtr.Zero);
            return buf.ToString().Trim();
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                FreeLibrary(_handle);
                // Resetting the handle makes a second Dispose do nothing.
                _handle = IntPtr.Zero;
            }
        }
    }
}
