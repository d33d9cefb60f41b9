/*
 * Identifies a process by id and, for a process started suspended, releases its first thread.
 * FromProcessId opens a limited handle and throws when that fails, while the public constructor
 * takes an id from the channel and opens nothing; GetSerializationData turns either back into wire
 * form. ResumePrimaryThread walks a system-wide thread snapshot, keeps the handle of the
 * earliest-created thread of this process and resumes it. Dispose releases only the process
 * handle, so it does nothing for a wrapper built from wire data.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using GaltaVan.WinInterop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// A process started or found for profiling. When made by FromProcessId it holds the process
    /// open, so the id cannot be reused while this wrapper lives.
    /// </summary>
    public sealed class ProcessInfo : IDisposable
    {
        /// <summary>
        /// Access rights and the snapshot flag for the kernel32 calls below: the process gets only
        /// limited-query and synchronize rights, threads suspend-resume and limited-query rights.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint THREAD_SUSPEND_RESUME = 0x0002;
        private const uint THREAD_QUERY_LIMITED_INFORMATION = 0x0800;
        private const uint TH32CS_SNAPTHREAD = 0x00000004;

        /// <summary>
        /// Null when built from wire data; only FromProcessId sets it.
        /// </summary>
        private readonly SafeProcessHandle processHandle;

        /// <summary>
        /// Wraps a process that the other side already identified; no handle is opened.
        /// </summary>
        public ProcessInfo(Serialization.ProcessInfo processInfo)
        {
            this.Id = processInfo.Id;
        }

        private ProcessInfo(int id, SafeProcessHandle processHandle)
        {
            this.Id = id;
            this.processHandle = processHandle;
        }

        public int Id { get; }

        /// <summary>
        /// Opens the process; throws a Win32Exception when it does not exist (any more) or cannot
        /// be opened.
        /// </summary>
        public static ProcessInfo FromProcessId(int processId)
        {
            SafeProcessHandle handle = NativeMethods.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, processId);
            if (handle.IsInvalid)
            {
                // The error is read before Dispose, since any later interop call that sets the
                // last error could replace it.
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            return new ProcessInfo(processId, handle);
        }

        public Serialization.ProcessInfo GetSerializationData()
        {
            return new Serialization.ProcessInfo { Id = this.Id };
        }

        /// <summary>
        /// Resumes the primary thread of a process that was created suspended. The primary thread
        /// is the process's oldest thread.
        /// </summary>
        public void ResumePrimaryThread()
        {
            // A thread snapshot lists the threads of every process, which is why the process-id
            // argument is 0 and the loop filters by owner.
            using (SafeSnapshotHandle snapshot = NativeMethods.CreateToolhelp32Snapshot(TH32CS_SNAPTHREAD, 0))
            {
                if (snapshot.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                SafeThreadHandle primaryThread = null;
                // Starting at the largest value makes the first thread whose times can be read
                // always become the candidate.
                long primaryCreationTime = long.MaxValue;
                try
                {
                    // dwSize must hold the struct size before Thread32First, which otherwise
                    // fails; Thread32Next returns false after the last entry, ending the loop.
                    var entry = new THREADENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(THREADENTRY32)) };
                    for (bool hasEntry = NativeMethods.Thread32First(snapshot, ref entry); hasEntry; hasEntry = NativeMethods.Thread32Next(snapshot, ref entry))
                    {
                        if (entry.th32OwnerProcessID != (uint)this.Id)
                        {
                            continue;
                        }

                        SafeThreadHandle thread = NativeMethods.OpenThread(THREAD_SUSPEND_RESUME | THREAD_QUERY_LIMITED_INFORMATION, false, entry.th32ThreadID);
                        // Threads that cannot be opened, whose times cannot be read, or that are
                        // not older than the candidate are closed at once. The comparison is
                        // strict, so of equal creation times the first listed wins. Example: times
                        // 100, 90, 95 in snapshot order keep 100, then switch to 90 and close 100,
                        // then close 95.
                        if (!thread.IsInvalid
                            && NativeMethods.GetThreadTimes(thread, out long creationTime, out _, out _, out _)
                            && creationTime < primaryCreationTime)
                        {
                            primaryThread?.Dispose();
                            primaryThread = thread;
                            primaryCreationTime = creationTime;
                        }
                        else
                        {
                            thread.Dispose();
                        }
                    }

                    // Reached when the process has exited or none of its threads could be opened
                    // and timed.
                    if (primaryThread == null)
                    {
                        throw new InvalidOperationException("No thread found in process " + this.Id + ".");
                    }

                    // ResumeThread returns the previous suspend count, or uint.MaxValue on
                    // failure; it lowers the count by one, so a thread suspended twice stays
                    // suspended.
                    if (NativeMethods.ResumeThread(primaryThread) == uint.MaxValue)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    // Closes the chosen handle on every path, including the throws above; the
                    // using block closes the snapshot.
                    primaryThread?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.processHandle?.Dispose();
        }

        /// <summary>
        /// Mirrors the native THREADENTRY32 field by field; sequential layout keeps the order the
        /// kernel writes, and its size is what dwSize receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct THREADENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ThreadID;
            public uint th32OwnerProcessID;
            public int tpBasePri;
            public int tpDeltaPri;
            public uint dwFlags;
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern SafeSnapshotHandle CreateToolhelp32Snapshot(uint flags, uint processId);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool Thread32First(SafeSnapshotHandle snapshot, ref THREADENTRY32 entry);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool Thread32Next(SafeSnapshotHandle snapshot, ref THREADENTRY32 entry);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern SafeThreadHandle OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool GetThreadTimes(SafeThreadHandle thread, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern uint ResumeThread(SafeThreadHandle thread);
        }
    }
}
