using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace PBZ
{
    /// <summary>
    /// One attachment to the game process: every runtime read and write goes through here. The
    /// internal constructor takes the reads and writes as delegates so a stand-in game can be used.
    /// </summary>
    public sealed class GameMemory : IDisposable
    {
        const string GameName = "PhantomBladeZero-Win64-Shipping";
        // PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_VM_OPERATION | PROCESS_QUERY_INFORMATION | SYNCHRONIZE
        const uint Access = 0x0010 | 0x0020 | 0x0008 | 0x0400 | 0x00100000;
        // The first loads the object table's chunk pointer, the second takes the name pool's address.
        static readonly string ObjectsSignature = "48 8B 05 ?? ?? ?? ?? 48 8B 0C C8 48 8D 04 D1", NamesSignature = "48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? C6 05 ?? ?? ?? ?? 01";
        IntPtr handle;
        readonly Func<long, int, byte[]> read;
        readonly Func<long, byte[], bool> write;
        /// <summary>Called by UnrealObjectLookup during a scan; only tests set it.</summary>
        public Action ScanCheckpoint;
        public Process Process { get; private set; }
        public string Version { get; private set; } = "";
        public string PathName { get; private set; } = "";
        public long ObjectChunks { get; internal set; }
        public long ObjectCount { get; internal set; }
        public long NamePool { get; internal set; }

        public GameMemory() { }
        internal GameMemory(Process process, Func<long, int, byte[]> read, Func<long, byte[], bool> write) { Process = process; this.read = read; this.write = write; }

        /// <summary>Returns the first game process whose id is allowed; every other Process it got is disposed.</summary>
        public static Process FindGame(Predicate<int> allowed)
        {
            Process found = null;
            foreach (var p in Process.GetProcessesByName(GameName))
                if (found == null && allowed(p.Id)) found = p; else p.Dispose();
            return found;
        }

        public void Attach(Process process, bool inheritHandle)
        {
            handle = Native.OpenProcess(Access, inheritHandle, process.Id);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            bool wow64;
            if (!Native.IsWow64Process(handle, out wow64)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (wow64) throw new NotSupportedException("不支持 32 位游戏进程。");
            Process = process;
            var module = process.MainModule;
            PathName = module.FileName;
            Version = FileVersionInfo.GetVersionInfo(PathName).ProductVersion ?? "";
            long start = module.BaseAddress.ToInt64();
            long objects = Scan(start, module.ModuleMemorySize, ObjectsSignature), names = Scan(start, module.ModuleMemorySize, NamesSignature);
            if (objects == 0 || names == 0) throw new NotSupportedException("当前游戏版本的特征码未匹配，暂不支持此版本。");
            ObjectChunks = objects; ObjectCount = objects + 0x14; NamePool = names;
        }

        /// <summary>
        /// Finds the first match of a "??"-wildcard pattern and returns the RIP-relative target
        /// (match + 7 + rel32 at match + 3), or 0. Blocks overlap by the pattern's length so a match
        /// across a block boundary is still seen; a block that can't be read is skipped.
        /// </summary>
        long Scan(long start, int size, string signature)
        {
            var pattern = signature.Split(' ').Select(x => x == "??" ? -1 : Convert.ToInt32(x, 16)).ToArray();
            const int block = 1 << 20;
            for (long at = start; at < start + size; at += block)
            {
                int length = (int)Math.Min(block + pattern.Length, start + size - at);
                var bytes = Read(at, length);
                if (bytes == null) continue;
                for (int i = 0; i + pattern.Length <= bytes.Length; i++)
                {
                    int k = 0;
                    while (k < pattern.Length && (pattern[k] < 0 || bytes[i + k] == pattern[k])) k++;
                    if (k == pattern.Length) return at + i + 7 + BitConverter.ToInt32(bytes, i + 3);
                }
            }
            return 0;
        }

        public bool Alive
        {
            get { try { return Process != null && (read != null || handle != IntPtr.Zero) && !Process.HasExited; } catch { return false; } }
        }

        /// <summary>Null unless every byte was read, as ReadProcessMemory fails on unmapped memory.</summary>
        public byte[] Read(long address, int count)
        {
            if (read != null) { var r = read(address, count); return r != null && r.Length == count ? r : null; }
            if (handle == IntPtr.Zero) return null;
            var buffer = new byte[count];
            IntPtr done;
            return Native.ReadProcessMemory(handle, new IntPtr(address), buffer, new IntPtr(count), out done) && done.ToInt64() == count ? buffer : null;
        }

        public byte[] ReadAttached(long address, int count) => Alive ? Read(address, count) : null;

        public bool Write(long address, byte[] bytes, bool verify)
        {
            bool ok;
            if (write != null) ok = write(address, bytes);
            else
            {
                IntPtr done;
                ok = handle != IntPtr.Zero && Native.WriteProcessMemory(handle, new IntPtr(address), bytes, new IntPtr(bytes.Length), out done) && done.ToInt64() == bytes.Length;
            }
            if (!ok || !verify) return ok;
            var back = Read(address, bytes.Length);
            return back != null && back.SequenceEqual(bytes);
        }

        /// <summary>Closes the handle and forgets Process; the caller disposes the Process itself.</summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero) { Native.CloseHandle(handle); handle = IntPtr.Zero; }
            Process = null;
        }
    }
}
