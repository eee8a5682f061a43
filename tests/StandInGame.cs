// Stands in for the game process, which can't be had here: a sparse in-memory address space laid
// out as shared/RUNTIME.md's "Game layout" says (object table in 65536-slot chunks, name pool,
// player, guard config, dodge effect), handed to GameMemory's internal constructor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PBZ.Tests
{
    internal sealed class StandInGame
    {
        readonly Dictionary<long, byte[]> regions = new Dictionary<long, byte[]>();
        readonly Dictionary<string, uint> names = new Dictionary<string, uint>();
        readonly Dictionary<string, long> classes = new Dictionary<string, long>();
        long next = 0x10000000;
        int cursor, count;
        readonly long chunksSlot, chunkTable, pool, nameBlock;
        public readonly GameMemory Memory;
        public readonly List<Feature> Features = Feature.All();
        public readonly ScriptRuntime Runtime;
        public long Player, Guard, Dodge, Equipped;
        /// <summary>Writes to the addresses it accepts fail, as WriteProcessMemory does on memory the game has protected.</summary>
        public Func<long, bool> WriteFails = address => false;

        public StandInGame(bool withPlayer = true)
        {
            chunksSlot = Alloc(0x20); chunkTable = Alloc(8 * 4); pool = Alloc(16 + 8); nameBlock = Alloc(65536 * 2);
            Put(chunksSlot, BitConverter.GetBytes(chunkTable)); Put(pool + 16, BitConverter.GetBytes(nameBlock));
            Add("Default__Object", "Class");
            if (withPlayer)
            {
                // Unreal stores "BP_Player_C_0" as the base name with number 1.
                Player = Add("BP_Player_C", "BP_Player_C", 1);
                Put(Player + 0x300, Floats(1, 1, 600, 800, 1000, 300, 1, 0.2f, 0.3f));
                long owned = Alloc(4 * 24);
                int[] ids = { 101, 102, 103, 104 };
                string[] titles = { "青玉坠", "赤铜铃", "玄铁环", "白骨符" };
                for (int i = 0; i < ids.Length; i++)
                {
                    long text = Alloc(64);
                    Put(text, Encoding.Unicode.GetBytes(titles[i] + "\0"));
                    Put(owned + i * 24, BitConverter.GetBytes(ids[i])); Put(owned + i * 24 + 8, BitConverter.GetBytes(text)); Put(owned + i * 24 + 16, Ints(titles[i].Length + 1, 16));
                }
                Equipped = Alloc(3 * 4);
                Put(Equipped, Ints(101));
                Put(Player + 0x328, BitConverter.GetBytes(owned)); Put(Player + 0x330, Ints(4, 4));
                Put(Player + 0x338, BitConverter.GetBytes(Equipped)); Put(Player + 0x340, Ints(1, 3));
                Put(Player + 0x348, Ints(1));
            }
            Guard = Add("DA_PerfectGuard", "PerfectGuardConfig");
            Put(Guard + 0x30, Ints(6, 4));
            Dodge = Add("Default__GE_PerfectDodge_C", "GE_PerfectDodge_C");
            Put(Dodge + 0x30, Floats(0.15f));
            Memory = new GameMemory(Process.GetCurrentProcess(), Read, Write) { ObjectChunks = chunksSlot, ObjectCount = chunksSlot + 0x14, NamePool = pool };
            Runtime = new ScriptRuntime(Memory, Features);
        }

        public Feature FeatureNamed(string name) => Features.Single(f => f.Name == name);

        /// <summary>Regions are spaced apart, so a read that leaves one hits unmapped memory.</summary>
        long Alloc(int size)
        {
            long at = next;
            regions[at] = new byte[size];
            next += (size + 0x1FFF) & ~0xFFF;
            return at;
        }

        byte[] Region(long address, int size, out int offset)
        {
            foreach (var r in regions)
                if (address >= r.Key && address + size <= r.Key + r.Value.Length) { offset = (int)(address - r.Key); return r.Value; }
            offset = 0;
            return null;
        }

        public byte[] Read(long address, int size)
        {
            int offset;
            var r = Region(address, size, out offset);
            if (r == null) return null;
            var bytes = new byte[size];
            Array.Copy(r, offset, bytes, 0, size);
            return bytes;
        }

        bool Write(long address, byte[] bytes)
        {
            int offset = 0;
            var r = WriteFails(address) ? null : Region(address, bytes.Length, out offset);
            if (r == null) return false;
            bytes.CopyTo(r, offset);
            return true;
        }

        public void Put(long address, byte[] bytes) { int offset; bytes.CopyTo(Region(address, bytes.Length, out offset), offset); }
        public int Int(long address) => BitConverter.ToInt32(Read(address, 4), 0);
        public float Float(long address) => BitConverter.ToSingle(Read(address, 4), 0);
        public static byte[] Ints(params int[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        public static byte[] Floats(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>Name pool entry: 2-byte header (length &lt;&lt; 6 | wide), then the characters; the id is the offset in 2-byte units.</summary>
        uint Name(string name)
        {
            uint id;
            if (names.TryGetValue(name, out id)) return id;
            bool wide = name.Any(c => c > 127);
            var bytes = (wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(name);
            Put(nameBlock + cursor, BitConverter.GetBytes((ushort)(name.Length << 6 | (wide ? 1 : 0))));
            Put(nameBlock + cursor + 2, bytes);
            names[name] = id = (uint)(cursor / 2);
            cursor = (cursor + 2 + bytes.Length + 1) & ~1;
            Put(pool + 8, Ints(0, cursor));
            return id;
        }

        /// <summary>Adds an object of a named class to the table and returns its address.</summary>
        public long Add(string name, string className, uint number = 0)
        {
            long cls;
            if (!classes.TryGetValue(className, out cls)) { classes[className] = cls = Alloc(0x40); Put(cls + 24, BitConverter.GetBytes((ulong)Name(className))); }
            long address = Alloc(0x400);
            int index = count++;
            Put(address + 12, Ints(index)); Put(address + 16, BitConverter.GetBytes(cls)); Put(address + 24, BitConverter.GetBytes((ulong)number << 32 | Name(name)));
            long chunk = BitConverter.ToInt64(Read(chunkTable + (index >> 16) * 8, 8), 0);
            if (chunk == 0) Put(chunkTable + (index >> 16) * 8, BitConverter.GetBytes(chunk = Alloc(65536 * 24)));
            Put(chunk + (index & 0xFFFF) * 24 + 8, BitConverter.GetBytes(address));
            Put(chunksSlot + 0x14, Ints(count));
            return address;
        }

        /// <summary>The game frees an object and puts a copy in its slot with a new serial; the old memory stays mapped.</summary>
        public long Replace(long address)
        {
            int index = Int(address + 12);
            long copy = Alloc(0x400);
            Put(copy, Read(address, 0x400));
            long slot = BitConverter.ToInt64(Read(chunkTable + (index >> 16) * 8, 8), 0) + (index & 0xFFFF) * 24;
            Put(slot + 8, BitConverter.GetBytes(copy)); Put(slot + 16, Ints(Int(slot + 16) + 1));
            return copy;
        }
    }
}
