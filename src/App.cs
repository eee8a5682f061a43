/*
 * Provides a WPF entry point, a shared log writer that writes one file per day, a fixed dark
 * colour theme with button and label factories, and a scanner that finds objects by name and class
 * name in another process's memory through GameMemory. The scanner walks an object table stored as
 * chunks of up to 65536 slots of 24 bytes each. It decodes names from a pool split into blocks and
 * compares each candidate with a tab-separated specification. Results are cached per
 * specification, so a later call can skip slots whose bytes have not changed. Every match is
 * checked again against live memory before it is returned, and each lookup ends with a timing line
 * in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PBZ
{
    public static class App
    {
        /// <summary>
        /// WPF needs an STA thread; MainWindow only learns whether "--preview" appeared among the
        /// arguments.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) { new System.Windows.Application().Run(new MainWindow(args.Contains("--preview"))); }
    }

    public static class AppPaths
    {
        /// <summary>
        /// The trailing separator is trimmed so Root has a single canonical form; Path.Combine adds
        /// its own separator.
        /// </summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        public static readonly string Logs = System.IO.Path.Combine(Root, "logs");
        /// <summary>
        /// Serialises appends so lines written by concurrent threads in this process do not
        /// interleave.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>Logging must never take a feature down, so every failure here is swallowed.</summary>
        public static void Log(string line)
        {
            // The file name comes from the local date and each line starts with the local time to
            // milliseconds; the directory is created on every call, so deleting it while the app
            // runs is harmless.
            try { lock (gate) { System.IO.Directory.CreateDirectory(Logs); System.IO.File.AppendAllText(System.IO.Path.Combine(Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine, Encoding.UTF8); } }
            catch { }
        }
    }

    /// <summary>
    /// 外观 + 样板控件。
    /// 调色盘：bg #111416 / panel #191E21 / line #30383C / text #EDEBE5 /
    /// muted #9DA6AA / accent #D6B47A / danger #E69389。
    /// </summary>
    public static class Theme
    {
        public static System.Windows.Media.Brush Brush(string s) =>
            (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s);

        public static readonly System.Windows.Media.Brush Background = Brush("#111416");
        public static readonly System.Windows.Media.Brush Panel = Brush("#191E21");
        public static readonly System.Windows.Media.Brush Line = Brush("#30383C");
        public static readonly System.Windows.Media.Brush Text = Brush("#EDEBE5");
        public static readonly System.Windows.Media.Brush Muted = Brush("#9DA6AA");
        public static readonly System.Windows.Media.Brush Accent = Brush("#D6B47A");
        public static readonly System.Windows.Media.Brush Danger = Brush("#E69389");

        /// <summary>
        /// Returns a new, independently styled button on each call, so callers can attach handlers
        /// freely.
        /// </summary>
        public static System.Windows.Controls.Button Button(string text) => new System.Windows.Controls.Button
        {
            Content = text, Foreground = Text, Background = Panel, BorderBrush = Line,
            BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(14, 8, 14, 8),
            Cursor = System.Windows.Input.Cursors.Hand, FontSize = 13, MinHeight = 34
        };

        public static System.Windows.Controls.TextBlock Label(string text, double size, System.Windows.Media.Brush color)
            => new System.Windows.Controls.TextBlock
            { Text = text, FontSize = size, Foreground = color, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap };
    }

    internal sealed class UnrealObjectLookup
    {
        /// <summary>
        /// Snapshot of one matched object, holding everything Valid compares against live memory:
        /// slot and chunk addresses, class pointer, a 40-byte header copy, serial, class name value
        /// and table index.
        /// </summary>
        private sealed class Entry
        {
            public long Address, Slot, Chunk, Class;
            public byte[] Header;
            public string Name;
            public int Serial;
            public ulong ClassName;
            public int Index;
        }

        /// <summary>
        /// One encoded form of a wanted base name: UTF-8 or UTF-16 bytes, the numeric suffix stored
        /// as value+1 (0 means no suffix), and the specification name it answers.
        /// </summary>
        private sealed class NameNeedle
        {
            public byte[] Bytes;
            public uint Number;
            public string Name;
        }

        /// <summary>
        /// Raw bytes of one chunk of slots as read during a scan, kept so the next call can detect
        /// unchanged slots.
        /// </summary>
        private sealed class SlotBlock
        {
            public long Address;
            public byte[] Bytes;
        }

        /// <summary>
        /// Per-specification state: the chunk-list pointer and slot count at scan time, the
        /// matches, each chunk's slot bytes, and the indices that could not be resolved and must be
        /// read again.
        /// </summary>
        private sealed class Cached
        {
            public long Chunks;
            public int Count;
            public List<Entry> Entries;
            public Dictionary<int, SlotBlock> Slots;
            public HashSet<int> Unresolved;
        }

        private readonly GameMemory memory;
        /// <summary>
        /// Holds at most 8 specifications; when full, the first key in enumeration order is
        /// dropped.
        /// </summary>
        private readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>();
        internal int LastParsedObjects { get; private set; }
        internal int LastHeaderReadCalls { get; private set; }
        internal int LastDecodedNames { get; private set; }
        public UnrealObjectLookup(GameMemory memory) { this.memory = memory; }
        /// <summary>
        /// Rejects null, tiny and out-of-range values before anything is dereferenced; Q's 0 for a
        /// failed read also fails here.
        /// </summary>
        private static bool Ptr(long v) { return v >= 0x10000 && v < 0x7FFFFFFFFFFF; }
        private long Q(long at) { var b = memory.ReadAttached(at, 8); return b == null ? 0 : BitConverter.ToInt64(b, 0); }
        /// <summary>
        /// Unlike Q, a failed read throws, because no count can be defaulted.
        /// </summary>
        private int I(long at) { var b = memory.ReadAttached(at, 4); if (b == null) throw new Exception("对象表状态不可读，请等待场景加载完成"); return BitConverter.ToInt32(b, 0); }
        /// <summary>
        /// Runs once per chunk and every 256 slots, so a long scan stops once the process exits and
        /// gives the optional ScanCheckpoint hook a chance to run.
        /// </summary>
        private void Checkpoint()
        {
            if (!memory.Alive) throw new Exception("游戏已退出，对象查找已停止");
            if (memory.ScanCheckpoint != null) memory.ScanCheckpoint();
        }

        /// <summary>
        /// Any failed read makes the entry invalid; besides the fields compared below, the class
        /// object's name value at +24 must be unchanged.
        /// </summary>
        private bool Valid(Entry e, long chunks)
        {
            if (Q(chunks + (e.Index >> 16) * 8) != e.Chunk) return false;
            var slot = memory.ReadAttached(e.Slot, 24);
            var h = memory.ReadAttached(e.Address, 40);
            if (slot == null || h == null ||
                (BitConverter.ToUInt32(slot, 4) & 0x10200000u) != 0 ||
                BitConverter.ToInt64(slot, 8) != e.Address ||
                BitConverter.ToInt32(slot, 16) != e.Serial) return false;
            if (BitConverter.ToInt32(h, 12) != e.Index ||
                BitConverter.ToInt64(h, 16) != e.Class ||
                BitConverter.ToUInt64(h, 24) != BitConverter.ToUInt64(e.Header, 24) ||
                BitConverter.ToUInt64(h, 32) != BitConverter.ToUInt64(e.Header, 32)) return false;
            var cn = memory.ReadAttached(e.Class + 24, 8);
            return cn != null && BitConverter.ToUInt64(cn, 0) == e.ClassName;
        }

        /// <summary>返回按名称与类名匹配到的对象指针；增量扫描跳过与上次相比未变化的对象槽。
        /// 名称池每块读取一次；对象头按页缓存读取。</summary>
        public long[] Find(long chunksSlot, long countSlot, long pool, string specification)
        {
            LastParsedObjects = 0;
            LastHeaderReadCalls = 0;
            LastDecodedNames = 0;
            if (!memory.Alive) throw new Exception("游戏未运行");
            var wanted = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each non-empty line is "objectName<TAB>className", for example "Door_3\tBP_Door";
            // both parts must be 1–1023 characters, and a repeated object name throws.
            foreach (string line in specification.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('\t');
                if (parts.Length != 2 || parts[0].Length < 1 || parts[0].Length > 1023 ||
                    parts[1].Length < 1 || parts[1].Length > 1023 || wanted.ContainsKey(parts[0]))
                    throw new Exception("对象查找参数无效");
                wanted.Add(parts[0], parts[1]);
            }
            if (wanted.Count < 1 || wanted.Count > 64) throw new Exception("对象查找数量无效");
            long chunks = Q(chunksSlot); int count = I(countSlot);
            if (!Ptr(chunks) || !Ptr(pool) || count < 1 || count >= 2000000) throw new Exception("对象表布局不可用，请等待场景加载完成");
            // The entries are sorted ordinally, so the same set in a different line order shares
            // one cache key.
            string key = chunksSlot + ":" + countSlot + ":" + pool + ":" + string.Join("\n", wanted.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "\t" + v.Value));
            var sw = Stopwatch.StartNew();
            Cached previous;
            // A cache entry is reused only if the chunk list has not moved, the count has not
            // shrunk and every cached match still validates; otherwise a full scan runs.
            if (!cache.TryGetValue(key, out previous) || previous.Chunks != chunks || previous.Count > count ||
                !previous.Entries.All(e => Valid(e, chunks)))
                previous = null;
            // The key is removed now and added back only after a complete, consistent scan, so a
            // scan that throws leaves no stale entry.
            cache.Remove(key);
            var p = memory.ReadAttached(pool, 16);
            if (p == null) throw new Exception("名称池不可读");
            // The pool header holds, at +8, the index of the last block in use and, at +12, the
            // bytes used in that block; current+1 block pointers follow at +16.
            int current = BitConverter.ToInt32(p, 8), cursor = BitConverter.ToInt32(p, 12);
            if (current < 0 || current >= 8192 || cursor < 0 || cursor > 131072) throw new Exception("名称池布局不符");
            var pointers = memory.ReadAttached(pool + 16, (current + 1) * 8);
            if (pointers == null) throw new Exception("名称块列表不可读");
            var blocks = new Dictionary<int, byte[]>();
            var names = new Dictionary<uint, string>();
            // Reads and memoises each name block on first use, including failed reads as null;
            // full blocks are read as 131072 bytes, the last block only up to cursor.
            Func<int, byte[]> nameBlock = block =>
            {
                if (block < 0 || block > current) return null;
                byte[] bytes;
                if (!blocks.TryGetValue(block, out bytes))
                {
                    long ptr = BitConverter.ToInt64(pointers, block * 8);
                    bytes = Ptr(ptr) ? memory.ReadAttached(ptr, block == current ? cursor : 65536 * 2) : null;
                    blocks[block] = bytes;
                }
                return bytes;
            };
            var needles = new Dictionary<ulong, List<NameNeedle>>();
            var wantedNumbers = new HashSet<uint>();
            // Registers both the UTF-8 and UTF-16 forms under a key that packs the number into the
            // high 32 bits and (length<<1)|wide into the low bits; "Door" with no suffix gives
            // length 4, so its key is 8.
            Action<string, uint, string> needle = (name, number, wantedName) =>
            {
                foreach (bool wide in new bool[]{false,true})
                {
                    byte[] raw = (wide ? Encoding.Unicode : Encoding.UTF8).GetBytes(name);
                    int length = wide ? raw.Length / 2 : raw.Length;
                    if (length < 1 || length > 1023) continue;
                    ulong id = ((ulong)number << 32) | (uint)((length << 1) | (wide?1:0));
                    wantedNumbers.Add(number);
                    List<NameNeedle> list;
                    if (!needles.TryGetValue(id, out list)) needles.Add(id, list = new List<NameNeedle>());
                    list.Add(new NameNeedle{Bytes=raw,Number=number,Name=wantedName});
                }
            };
            // Each name is registered as written, and also split when it ends in a canonical
            // "_digits": "Door_3" also yields base "Door" with number 4, while "Door_03" and "_5"
            // are not split.
            foreach (string objectName in wanted.Keys)
            {
                needle(objectName, 0, objectName);
                int x = objectName.LastIndexOf('_');
                uint index;
                string value = objectName.Length > x + 1 ? objectName.Substring(x + 1) : "";
                if (x > 0 && uint.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out index) &&
                    index < uint.MaxValue && index.ToString(System.Globalization.CultureInfo.InvariantCulture) == value)
                    needle(objectName.Substring(0, x), index + 1, objectName);
            }
            // Decodes a 64-bit name value: the low 32 bits give the block (high 16 bits) and half
            // the offset (low 16 bits), and the high 32 bits give the number; number 4 on "Chair"
            // gives "Chair_3".
            Func<ulong, string> nameAt = raw =>
            {
                uint id = (uint)raw, number = (uint)(raw >> 32);
                string baseName;
                if (!names.TryGetValue(id, out baseName))
                {
                    int block = (int)(id >> 16), offset = ((int)id & 0xFFFF) * 2;
                    if (block > current) return null;
                    byte[] b = nameBlock(block);
                    if (b == null || offset + 2 > b.Length) return null;
                    // The 16-bit entry header stores the character count from bit 6 upwards and
                    // the wide flag in bit 0.
                    int head = BitConverter.ToUInt16(b, offset), length = head >> 6;
                    bool wide = (head & 1) != 0;
                    int bytes = length * (wide ? 2 : 1);
                    if (length < 1 || length > 1023 || offset + 2 + bytes > b.Length) return null;
                    LastDecodedNames++;
                    baseName = (wide ? Encoding.Unicode : Encoding.UTF8).GetString(b, offset + 2, bytes);
                    names[id] = baseName;
                }
                return number == 0 ? baseName : baseName + "_" + (number - 1);
            };
            // Caches 8 KB pages of object headers, evicting first-in-first-out beyond 256; a
            // header that crosses the page end (page offset above 8152), or lies in a page whose
            // read failed, is read directly as 40 bytes.
            var headerPages = new Dictionary<long, byte[]>();
            var headerOrder = new Queue<long>();
            Func<long, ArraySegment<byte>> headers = address =>
            {
                long pageAddress = address & ~8191L;
                int pageOffset = (int)(address - pageAddress);
                if (pageOffset <= 8192 - 40)
                {
                    byte[] page;
                    if (!headerPages.TryGetValue(pageAddress, out page))
                    {
                        LastHeaderReadCalls++;
                        page = memory.ReadAttached(pageAddress, 8192);
                        if (headerPages.Count >= 256) headerPages.Remove(headerOrder.Dequeue());
                        headerPages.Add(pageAddress, page);
                        headerOrder.Enqueue(pageAddress);
                    }
                    if (page != null)
                        return new ArraySegment<byte>(page, pageOffset, 40);
                }
                LastHeaderReadCalls++;
                byte[] h = memory.ReadAttached(address, 40);
                return h == null ? default(ArraySegment<byte>) : new ArraySegment<byte>(h);
            };
            // An incremental scan starts from the previous matches and removes only those whose
            // slots changed.
            var found = previous == null ? new List<Entry>() : new List<Entry>(previous.Entries);
            var oldSlots = new Dictionary<int, SlotBlock>();
            var unresolved = new HashSet<int>();
            for (int block = 0; block < count; block += 65536)
            {
                Checkpoint();
                long b = Q(chunks + (block >> 16) * 8);
                int n = Math.Min(65536, count - block);
                // A missing chunk pointer skips that chunk instead of failing the lookup.
                if (!Ptr(b)) continue;
                var bytes = memory.ReadAttached(b, n * 24);
                if (bytes == null) throw new Exception("对象块不可读，请等待场景加载完成");
                SlotBlock before = null;
                if (previous != null) previous.Slots.TryGetValue(block >> 16, out before);
                // Every chunk read now is stored so the next call can compare against it, whether
                // or not this scan was incremental.
                oldSlots[block >> 16] = new SlotBlock { Address = b, Bytes = bytes };
                for (int slot = 0; slot < n; slot++)
                {
                    if ((slot & 255) == 0) Checkpoint();
                    int s = slot * 24, i = block + slot;
                    // A slot is skipped when its chunk address and its fields at +4, +8 and +16
                    // equal the previous bytes and it was resolved last time; any match it had
                    // stays in found.
                    if (before != null && !previous.Unresolved.Contains(i) && before.Address == b &&
                        s + 24 <= before.Bytes.Length &&
                        BitConverter.ToUInt32(bytes, s + 4) == BitConverter.ToUInt32(before.Bytes, s + 4) &&
                        BitConverter.ToInt64(bytes, s + 8) == BitConverter.ToInt64(before.Bytes, s + 8) &&
                        BitConverter.ToInt32(bytes, s + 16) == BitConverter.ToInt32(before.Bytes, s + 16)) continue;
                    // The slot changed, so old matches for this index are removed before it is
                    // evaluated again.
                    if (previous != null)
                        for (int r = found.Count - 1; r >= 0; r--) if (found[r].Index == i) found.RemoveAt(r);
                    if ((BitConverter.ToUInt32(bytes, s + 4) & 0x10200000u) != 0) continue;
                    long address = BitConverter.ToInt64(bytes, s + 8);
                    if (!Ptr(address)) continue;
                    LastParsedObjects++;
                    ArraySegment<byte> hv = headers(address);
                    byte[] h = hv.Array;
                    int ho = hv.Offset;
                    // The header's index must equal the slot index and its class pointer must be
                    // plausible; failures are recorded as unresolved so the next incremental call
                    // rereads the slot.
                    if (h == null || BitConverter.ToInt32(h, ho + 12) != i || !Ptr(BitConverter.ToInt64(h, ho + 16))) { unresolved.Add(i); continue; }
                    ulong id = BitConverter.ToUInt64(h, ho + 24);
                    uint number = (uint)(id >> 32);
                    // Filtering on the numeric suffix first avoids reading the name pool for most
                    // objects.
                    if (!wantedNumbers.Contains(number)) continue;
                    uint raw = (uint)id;
                    int offset = ((int)raw & 0xFFFF) * 2;
                    byte[] name = nameBlock((int)(raw >> 16));
                    if (name == null || offset + 2 > name.Length) { unresolved.Add(i); continue; }
                    int head = name[offset] | name[offset + 1] << 8, length = head >> 6;
                    bool wide = (head & 1) != 0;
                    int nameByteCount = length * (wide ? 2 : 1);
                    if (length < 1 || length > 1023 || offset + 2 + nameByteCount > name.Length) { unresolved.Add(i); continue; }
                    ulong lengthKey = ((ulong)number << 32) | (uint)((length << 1) | (wide ? 1 : 0));
                    List<NameNeedle> exactNeedles;
                    // The packed key matches only needles with the same number, length and
                    // encoding; a byte comparison then picks the exact name.
                    if (!needles.TryGetValue(lengthKey, out exactNeedles)) continue;
                    string wantedName = null;
                    foreach (var candidate in exactNeedles)
                    {
                        bool exact = true;
                        for (int q = 0; q < candidate.Bytes.Length; q++)
                            if (name[offset + 2 + q] != candidate.Bytes[q]) { exact = false; break; }
                        if (exact) { wantedName = candidate.Name; break; }
                    }
                    if (wantedName == null) continue;
                    // The header is copied because cached page buffers are shared and may be
                    // evicted.
                    byte[] own = new byte[40];
                    Array.Copy(h, ho, own, 0, 40);
                    long cls = BitConverter.ToInt64(own, 16);
                    var classNameId = Ptr(cls) ? memory.ReadAttached(cls + 24, 8) : null;
                    if (classNameId == null) { unresolved.Add(i); continue; }
                    string className = nameAt(BitConverter.ToUInt64(classNameId, 0));
                    if (className == null) { unresolved.Add(i); continue; }
                    // The class name, including any suffix, must equal the class given for that
                    // object name exactly.
                    if (className != wanted[wantedName]) continue;
                    found.Add(new Entry { Address = address, Slot = b + s, Chunk = b, Header = own, Name = wantedName,
                        Class = cls, ClassName = BitConverter.ToUInt64(classNameId,0), Index = i, Serial = BitConverter.ToInt32(bytes, s + 16) });
                }
            }
            // The table is checked again after the scan; if it moved or shrank, or any match no
            // longer validates, the whole lookup throws.
            if (Q(chunksSlot) != chunks || I(countSlot) < count || !found.All(e => Valid(e, chunks)))
                throw new Exception("查找期间游戏对象发生变化，请重试");
            // Results are cached only when every requested name matched at least once; partial
            // results are still returned, and the next call scans in full.
            if (found.Select(e => e.Name).Distinct(StringComparer.Ordinal).Count() == wanted.Count)
            {
                if (cache.Count >= 8) cache.Remove(cache.Keys.First());
                cache[key] = new Cached { Chunks = chunks, Count = count, Entries = found, Slots = oldSlots, Unresolved = unresolved };
            }
            AppPaths.Log("[LOOKUP] " + (previous == null ? "scanned" : "incremental") + " " + count + " slots; parsed " + LastParsedObjects +
                " object headers / " + LastHeaderReadCalls + " header reads for " + wanted.Count + " names " + sw.ElapsedMilliseconds + " ms");
            // One name can yield several addresses; cached matches come before new ones.
            return found.Select(e => e.Address).ToArray();
        }
    }
}
