using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuadaNor
{
    /// <summary>
    /// Writes a crash dump of this process with dbghelp's MiniDumpWriteDump, for the error report
    /// that App puts beside QuadaNorErr.txt.
    /// </summary>
    public static class MiniDump
    {
        /// <summary>
        /// MINIDUMP_TYPE flags; Normal holds the stacks of all threads and the module list.
        /// </summary>
        [Flags]
        public enum Option : uint
        {
            Normal = 0x00000000
        }

        /// <summary>
        /// Present adds the exception being handled on the calling thread, so a debugger opens
        /// the dump at the throwing frame.
        /// </summary>
        public enum ExceptionInfo
        {
            None,
            Present
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MiniDumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, uint dumpType, ref MiniDumpExceptionInformation exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, uint dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// fileHandle must be open for writing. Without exception pointers (Present asked for
        /// outside an exception) the dump is written without the exception record.
        /// </summary>
        public static bool Write(SafeFileHandle fileHandle, Option options, ExceptionInfo exceptionInfo)
        {
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                IntPtr currentProcessHandle = currentProcess.Handle;
                uint currentProcessId = (uint)currentProcess.Id;

                IntPtr exceptionPointers = exceptionInfo == ExceptionInfo.Present ? Marshal.GetExceptionPointers() : IntPtr.Zero;
                if (exceptionPointers == IntPtr.Zero)
                {
                    return MiniDumpWriteDump(currentProcessHandle, currentProcessId, fileHandle, (uint)options, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }

                MiniDumpExceptionInformation exp;
                exp.ThreadId = GetCurrentThreadId();
                exp.ExceptionPointers = exceptionPointers;
                exp.ClientPointers = false;
                return MiniDumpWriteDump(currentProcessHandle, currentProcessId, fileHandle, (uint)options, ref exp, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
