using System.Collections.Generic;

namespace PBZ
{
    /// <summary>One switchable feature: what the sidebar, the row and the hotkey show, and its runtime state.</summary>
    public sealed class Feature
    {
        public long Id;
        public string Name, Hint, Key, Group;
        public uint Modifiers, KeyCode;
        public bool Active, RecoveryRequired;
        public string HealthError;

        // Every hotkey is Ctrl (MOD_CONTROL = 2) plus a function key; VK_F1 is 0x70.
        private static Feature Make(long id, string name, string group, int f, string hint) =>
            new Feature { Id = id, Name = name, Group = group, Key = "Ctrl+F" + f, Modifiers = 2, KeyCode = (uint)(0x6F + f), Hint = hint };

        public static List<Feature> All() => new List<Feature>
        {
            Make(1337142250L, "伤害倍率", "战斗", 1, "分别调整玩家造成与承受的伤害倍率，关闭时恢复原值。"),
            Make(1337142257L, "移动速度", "探索", 2, "按倍率调整步行、跑步、冲刺与蹲行速度。"),
            Make(1337142258L, "战斗速度", "战斗", 3, "调整行走动画播放倍率，关闭时恢复。"),
            Make(1337142260L, "完美格挡窗口", "战斗", 4, "修改共享的完美格挡帧数（普通与破防）。"),
            Make(1337142261L, "完美闪避窗口", "战斗", 5, "修改共享的完美闪避效果时长。"),
            Make(1337142262L, "处决阈值加成", "战斗", 6, "提高玩家处决判定的生命阈值。"),
            Make(1337142263L, "随地保存", "工具", 7, "允许在任意位置保存；开启后在游戏内按 F7 保存。"),
            Make(1337142264L, "饰品多选", "资源", 8, "将饰品栏位提升到上限，同时装备多个已拥有的饰品。"),
        };
    }
}
