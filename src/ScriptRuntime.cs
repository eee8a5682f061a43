using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PBZ
{
    /// <summary>
    /// Turns features on and off in game memory. Every field a feature may change is remembered
    /// before its first write and written back, in reverse order, when the feature goes off.
    /// </summary>
    public sealed class ScriptRuntime : IDisposable
    {
        // The game layout this trainer expects: objects found by "name<TAB>class", then fields at
        // fixed offsets from each object. A game update that moves any of these needs new values here.
        const string PlayerObject = "BP_Player_C_0\tBP_Player_C", GuardObject = "DA_PerfectGuard\tPerfectGuardConfig", DodgeObject = "Default__GE_PerfectDodge_C\tGE_PerfectDodge_C";
        const int DamageDealt = 0x300, DamageTaken = 0x304, WalkSpeed = 0x308, WalkRate = 0x318, ExecutionNormal = 0x31C,
            OwnedAccessories = 0x328, EquippedAccessories = 0x338, AccessorySlots = 0x348, AccessoryDirty = 0x34C, SaveAnywhere = 0x34D, SaveRequested = 0x34E,
            GuardFrames = 0x30, DodgeSeconds = 0x30, AccessoryEntrySize = 24, F7 = 0x76;
        const long Damage = 1337142250L, RunSpeed = 1337142257L, CombatSpeed = 1337142258L, PerfectGuard = 1337142260L, PerfectDodge = 1337142261L, Execution = 1337142262L, SaveAnywhereFeature = 1337142263L, Accessory = 1337142264L;

        /// <summary>A found object with the class and name words it had, so a freed or replaced one is noticed.</summary>
        sealed class Target { public long Address, Class, Name; }
        sealed class Field { public long Address; public byte[] Original; }
        sealed class Patch { public Target Object; public readonly List<Field> Fields = new List<Field>(); public double Factor = 1, BonusNormal, BonusBroken; }

        readonly GameMemory memory;
        readonly List<Feature> features;
        readonly UnrealObjectLookup lookup;
        readonly Dictionary<long, Patch> patches = new Dictionary<long, Patch>();
        public UIBridge UI { get; set; }
        public event Action Changed;
        public bool IsBusy { get; private set; }
        public int PendingRecoveryCount => features.Count(f => f.RecoveryRequired);
        internal GameMemory Memory => memory;

        public ScriptRuntime(GameMemory memory, List<Feature> features) { this.memory = memory; this.features = features; lookup = new UnrealObjectLookup(memory); }

        public void Toggle(long id, bool enabled)
        {
            var f = features.First(x => x.Id == id);
            IsBusy = true;
            try { if (enabled) { if (!f.Active) On(f); } else if (f.Active || f.RecoveryRequired) Off(f); }
            finally { IsBusy = false; Changed?.Invoke(); }
        }

        public List<string> RestoreAll()
        {
            var failures = new List<string>();
            IsBusy = true;
            try { foreach (var f in features.Where(x => x.Active || x.RecoveryRequired)) try { Off(f); } catch (Exception e) { failures.Add(f.Name + "：" + e.Message); } }
            finally { IsBusy = false; Changed?.Invoke(); }
            return failures;
        }

        void On(Feature f)
        {
            var p = new Patch();
            p.Object = Find(f.Id == PerfectGuard ? GuardObject : f.Id == PerfectDodge ? DodgeObject : PlayerObject);
            long o = p.Object.Address;
            var first = new List<(long, byte[])>();
            if (f.Id == Damage) { Remember(p, o + DamageDealt, 4); Remember(p, o + DamageTaken, 4); }
            else if (f.Id == RunSpeed) Remember(p, o + WalkSpeed, 16);
            else if (f.Id == CombatSpeed) Remember(p, o + WalkRate, 4);
            else if (f.Id == PerfectGuard) Remember(p, o + GuardFrames, 8);
            else if (f.Id == PerfectDodge) Remember(p, o + DodgeSeconds, 4);
            else if (f.Id == Execution) Remember(p, o + ExecutionNormal, 8);
            else if (f.Id == SaveAnywhereFeature) { Remember(p, o + SaveAnywhere, 1); first.Add((o + SaveAnywhere, new byte[] { 1 })); }
            else if (f.Id == Accessory)
            {
                // Slots, then the equipped array, then its ids, so the reverse restore puts the
                // list back before the slot count that bounds it.
                Remember(p, o + AccessorySlots, 4);
                var equipped = Remember(p, o + EquippedAccessories, 16);
                int num = BitConverter.ToInt32(equipped, 8), max = BitConverter.ToInt32(equipped, 12);
                if (num < 0 || max < num || max > 4096) throw new Exception("饰品栏位数据异常，请进入游戏场景后重试。");
                if (num > 0) Remember(p, BitConverter.ToInt64(equipped, 0), num * 4);
                first.Add((o + AccessorySlots, BitConverter.GetBytes(max)));
            }
            WriteAll(first.ToArray());
            patches[f.Id] = p;
            f.Active = true; f.RecoveryRequired = false; f.HealthError = null;
        }

        void Off(Feature f)
        {
            Patch p;
            if (patches.TryGetValue(f.Id, out p))
            {
                // An object the game has freed is skipped: writing to it could corrupt whatever reuses the memory.
                bool valid = Valid(p.Object), failed = false;
                for (int i = p.Fields.Count - 1; i >= 0 && valid; i--) if (!memory.Write(p.Fields[i].Address, p.Fields[i].Original, true)) failed = true;
                // The game re-applies the equipped list only when dirty is set.
                if (!failed && valid && f.Id == Accessory) failed = !memory.Write(p.Object.Address + AccessoryDirty, new byte[] { 1 }, false);
                if (failed) { f.RecoveryRequired = true; throw new Exception("原始数据未能写回游戏，请保持游戏运行后重试恢复。"); }
                patches.Remove(f.Id);
            }
            f.Active = false; f.RecoveryRequired = false; f.HealthError = null;
        }

        Target Find(string specification)
        {
            var found = lookup.Find(memory.ObjectChunks, memory.ObjectCount, memory.NamePool, specification);
            var h = found.Length == 0 ? null : memory.ReadAttached(found[0], 32);
            if (h == null) throw new Exception("未找到游戏对象 " + specification.Split('\t')[0] + "，请先进入可操作的游戏场景。");
            return new Target { Address = found[0], Class = BitConverter.ToInt64(h, 16), Name = BitConverter.ToInt64(h, 24) };
        }

        byte[] Remember(Patch p, long address, int size)
        {
            var original = memory.ReadAttached(address, size);
            if (original == null) throw new Exception("读取原始数据失败，请等待场景加载完成后重试。");
            p.Fields.Add(new Field { Address = address, Original = original });
            return original;
        }

        /// <summary>Still the same object: class and name words unchanged and its table slot still points at it.</summary>
        bool Valid(Target t)
        {
            var h = memory.ReadAttached(t.Address, 32);
            if (h == null || BitConverter.ToInt64(h, 16) != t.Class || BitConverter.ToInt64(h, 24) != t.Name) return false;
            int index = BitConverter.ToInt32(h, 12);
            long chunk = Q(Q(memory.ObjectChunks) + (index >> 16) * 8);
            return chunk != 0 && Q(chunk + (index & 0xFFFF) * 24 + 8) == t.Address;
        }

        long Q(long at) { var b = memory.ReadAttached(at, 8); return b == null ? 0 : BitConverter.ToInt64(b, 0); }
        byte[] Bytes(long at, int size) { var b = memory.ReadAttached(at, size); if (b == null) throw new Exception("游戏内存读取失败，请稍后重试。"); return b; }

        /// <summary>Writes all or nothing: on a failed write, everything this call wrote is put back.</summary>
        void WriteAll(params (long At, byte[] Bytes)[] writes)
        {
            var done = new List<(long At, byte[] Bytes)>();
            foreach (var w in writes)
            {
                done.Add((w.At, Bytes(w.At, w.Bytes.Length)));
                if (memory.Write(w.At, w.Bytes, true)) continue;
                for (int i = done.Count - 1; i >= 0; i--) memory.Write(done[i].At, done[i].Bytes, false);
                throw new Exception("写入游戏内存失败，本次修改已撤回。");
            }
        }

        /// <summary>The patch of an on feature whose object is still valid; a Set on anything else throws.</summary>
        Patch Need(long id)
        {
            var f = features.First(x => x.Id == id);
            Patch p;
            if (!f.Active || f.RecoveryRequired || !patches.TryGetValue(id, out p)) throw new Exception(f.Name + "未开启或有待恢复操作。");
            if (!Valid(p.Object)) throw new Exception("游戏对象已失效，请关闭" + f.Name + "后重新开启。");
            return p;
        }

        static string Number(double v) => v.ToString(CultureInfo.InvariantCulture);

        public object Call(string name, params object[] args)
        {
            Patch p;
            switch (name)
            {
                case "getAddress":
                    p = Need(Damage);
                    if ((string)args[0] == "PBZ_DM_FromPlayer") return p.Object.Address + DamageDealt;
                    if ((string)args[0] == "PBZ_DM_FromEnemy") return p.Object.Address + DamageTaken;
                    throw new Exception("未注册的符号：" + args[0]);
                case "PlayerSpeedFactor":
                case "SetPlayerSpeedFactor":
                    long id = Convert.ToInt64(args[0]);
                    if (id != RunSpeed && id != CombatSpeed) throw new Exception("不是速度功能：" + id);
                    p = Need(id);
                    if (name == "PlayerSpeedFactor") return Number(p.Factor);
                    double factor = Convert.ToDouble(args[1]);
                    var speeds = p.Fields[0];
                    var scaled = new byte[speeds.Original.Length];
                    for (int i = 0; i < scaled.Length; i += 4) BitConverter.GetBytes((float)(BitConverter.ToSingle(speeds.Original, i) * factor)).CopyTo(scaled, i);
                    WriteAll((speeds.Address, scaled));
                    p.Factor = factor;
                    return null;
                case "PerfectGuardFrameValues":
                    var frames = Bytes(Need(PerfectGuard).Fields[0].Address, 8);
                    return BitConverter.ToInt32(frames, 0) + "," + BitConverter.ToInt32(frames, 4);
                case "SetPerfectGuardFrames":
                    WriteAll((Need(PerfectGuard).Fields[0].Address, BitConverter.GetBytes(Convert.ToInt32(args[0])).Concat(BitConverter.GetBytes(Convert.ToInt32(args[1]))).ToArray()));
                    return null;
                case "ExecutionThresholdValues":
                    p = Need(Execution);
                    return Number(p.BonusNormal) + "," + Number(p.BonusBroken);
                case "SetExecutionThresholds":
                    p = Need(Execution);
                    double normal = Convert.ToDouble(args[0]), broken = Convert.ToDouble(args[1]);
                    var original = p.Fields[0].Original;
                    // The thresholds are fractions of max health, so bonus points are divided by 100.
                    WriteAll((p.Fields[0].Address, BitConverter.GetBytes((float)(BitConverter.ToSingle(original, 0) + normal / 100)).Concat(BitConverter.GetBytes((float)(BitConverter.ToSingle(original, 4) + broken / 100))).ToArray()));
                    p.BonusNormal = normal; p.BonusBroken = broken;
                    return null;
                case "PerfectDodgeMilliseconds":
                    return (BitConverter.ToSingle(Bytes(Need(PerfectDodge).Fields[0].Address, 4), 0) * 1000.0).ToString("0.##", CultureInfo.InvariantCulture);
                case "SetPerfectDodgeMilliseconds":
                    WriteAll((Need(PerfectDodge).Fields[0].Address, BitConverter.GetBytes((float)(Convert.ToDouble(args[0]) / 1000))));
                    return null;
                case "AccessoryCatalog":
                    long player = Need(Accessory).Object.Address;
                    var equipped = Equipped(player);
                    return string.Join("\n", Owned(player).Select(a => a.Key + "\t" + a.Value + "\t" + (equipped.Contains(a.Key) ? "1" : "0")));
                case "SelectAccessoryIDs":
                    return SelectAccessories(Need(Accessory).Object.Address, (string)args[0]);
                case "AccessoryPending":
                    return Bytes(Need(Accessory).Object.Address + AccessoryDirty, 1)[0] != 0;
                case "AccessoryUIMessage":
                    player = Need(Accessory).Object.Address;
                    if (Bytes(player + AccessoryDirty, 1)[0] != 0) return "正在等待游戏应用饰品…";
                    return "已装备 " + Equipped(player).Count + " 个饰品，共 " + BitConverter.ToInt32(Bytes(player + AccessorySlots, 4), 0) + " 个栏位。";
                default:
                    throw new Exception("未知的调用：" + name);
            }
        }

        /// <summary>Owned accessories: 24-byte entries of int32 id and an FString name (UTF-16 pointer, Num counting the NUL).</summary>
        List<KeyValuePair<int, string>> Owned(long player)
        {
            var array = Bytes(player + OwnedAccessories, 16);
            int num = BitConverter.ToInt32(array, 8);
            if (num < 0 || num > 4096) throw new Exception("饰品列表数据异常。");
            var items = num == 0 ? new byte[0] : Bytes(BitConverter.ToInt64(array, 0), num * AccessoryEntrySize);
            var owned = new List<KeyValuePair<int, string>>();
            for (int i = 0; i < num; i++)
            {
                int at = i * AccessoryEntrySize, id = BitConverter.ToInt32(items, at), length = BitConverter.ToInt32(items, at + 16);
                var text = length > 1 && length <= 1024 ? memory.ReadAttached(BitConverter.ToInt64(items, at + 8), (length - 1) * 2) : null;
                owned.Add(new KeyValuePair<int, string>(id, text == null ? "饰品 " + id : Encoding.Unicode.GetString(text)));
            }
            return owned;
        }

        List<int> Equipped(long player)
        {
            var array = Bytes(player + EquippedAccessories, 16);
            int num = BitConverter.ToInt32(array, 8);
            if (num < 0 || num > BitConverter.ToInt32(array, 12)) throw new Exception("已装备饰品数据异常。");
            var ids = num == 0 ? new byte[0] : Bytes(BitConverter.ToInt64(array, 0), num * 4);
            return Enumerable.Range(0, num).Select(i => BitConverter.ToInt32(ids, i * 4)).ToList();
        }

        object SelectAccessories(long player, string lines)
        {
            var owned = new HashSet<int>(Owned(player).Select(a => a.Key));
            var ids = new List<int>();
            foreach (string line in lines.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (!int.TryParse(line.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out id) || !owned.Contains(id)) throw new Exception("未拥有的饰品：" + line);
                if (ids.Contains(id)) throw new Exception("饰品重复选择：" + line);
                ids.Add(id);
            }
            var array = Bytes(player + EquippedAccessories, 16);
            int slots = Math.Min(BitConverter.ToInt32(Bytes(player + AccessorySlots, 4), 0), BitConverter.ToInt32(array, 12));
            if (ids.Count > slots) throw new Exception("最多只能选择 " + slots + " 个饰品。");
            var writes = new List<(long, byte[])>();
            if (ids.Count > 0) writes.Add((BitConverter.ToInt64(array, 0), ids.SelectMany(BitConverter.GetBytes).ToArray()));
            writes.Add((player + EquippedAccessories + 8, BitConverter.GetBytes(ids.Count)));
            WriteAll(writes.ToArray());
            // The game clears dirty once it has applied the list; verifying would race with it.
            if (!memory.Write(player + AccessoryDirty, new byte[] { 1 }, false)) throw new Exception("未能通知游戏应用饰品，请重试。");
            return null;
        }

        /// <summary>While 随地保存 is on, F7 in the game's window asks the game to save.</summary>
        public void PollKeys()
        {
            var f = features.FirstOrDefault(x => x.Id == SaveAnywhereFeature);
            Patch p;
            if (UI == null || f == null || !f.Active || f.RecoveryRequired || !patches.TryGetValue(f.Id, out p) || !UI.KeyPressed(F7)) return;
            // Not verified: the game clears the request as soon as it has saved.
            bool ok = Valid(p.Object) && memory.Write(p.Object.Address + SaveRequested, new byte[] { 1 }, false);
            UI.Notify(ok ? "已请求游戏保存。" : "保存请求未完成，请确认仍在游戏场景中。");
        }

        public void PollFeatureHealth()
        {
            bool changed = false;
            foreach (var f in features)
            {
                Patch p;
                if (!f.Active || !patches.TryGetValue(f.Id, out p)) continue;
                string error = Valid(p.Object) ? null : "游戏对象已失效（可能已切换场景），请关闭后重新开启。";
                if (f.HealthError != error) { f.HealthError = error; changed = true; }
            }
            if (changed) Changed?.Invoke();
        }

        public void Dispose() { patches.Clear(); UI = null; }
    }
}
