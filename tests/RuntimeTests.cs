using System;
using System.Linq;
using Xunit;

namespace PBZ.Tests
{
    public class RuntimeTests
    {
        readonly StandInGame game = new StandInGame();
        ScriptRuntime Runtime => game.Runtime;
        void Toggle(string name, bool on) => Runtime.Toggle(game.FeatureNamed(name).Id, on);

        [Fact]
        public void DamageRegistersTheFactorsAndRestoresThem()
        {
            Toggle("伤害倍率", true);
            // Toggling on registers these two symbols at the player's first two floats,
            // Player+0x300 and +0x304.
            long player = Convert.ToInt64(Runtime.Call("getAddress", "PBZ_DM_FromPlayer")), enemy = Convert.ToInt64(Runtime.Call("getAddress", "PBZ_DM_FromEnemy"));
            Assert.Equal(new[] { game.Player + 0x300, game.Player + 0x304 }, new[] { player, enemy });
            Assert.True(game.Memory.Write(player, BitConverter.GetBytes(2.5f), false) && game.Memory.Write(enemy, BitConverter.GetBytes(0f), false));
            // A direct write of 2.5 is not undone by the health poll and raises no error.
            Runtime.PollFeatureHealth();
            Assert.Equal(2.5f, game.Float(player));
            Assert.Null(game.FeatureNamed("伤害倍率").HealthError);
            Toggle("伤害倍率", false);
            Assert.Equal(new[] { 1f, 1f }, new[] { game.Float(player), game.Float(enemy) });
            // Toggling off writes 1 back to both and removes the symbols, so the lookup now
            // throws.
            Assert.ThrowsAny<Exception>(() => Runtime.Call("getAddress", "PBZ_DM_FromPlayer"));
        }

        [Fact]
        public void SpeedFactorsScaleTheOriginalsAndRestore()
        {
            foreach (var name in new[] { "移动速度", "战斗速度" })
            {
                long id = game.FeatureNamed(name).Id;
                Toggle(name, true);
                Assert.Equal("1", Runtime.Call("PlayerSpeedFactor", id));
                Runtime.Call("SetPlayerSpeedFactor", id, 2.0);
                // The factor applies to the captured originals, not the current values: 600 ends
                // at 900, not 600 × 2 × 1.5 = 1800.
                Runtime.Call("SetPlayerSpeedFactor", id, 1.5);
                Assert.Equal("1.5", Runtime.Call("PlayerSpeedFactor", id));
            }
            Assert.Equal(new[] { 900f, 1200f, 1500f, 450f, 1.5f }, Enumerable.Range(0, 5).Select(i => game.Float(game.Player + 0x308 + i * 4)));
            Toggle("移动速度", false); Toggle("战斗速度", false);
            Assert.Equal(new[] { 600f, 800f, 1000f, 300f, 1f }, Enumerable.Range(0, 5).Select(i => game.Float(game.Player + 0x308 + i * 4)));
        }

        [Fact]
        public void PerfectGuardFramesReportSetAndRestore()
        {
            Toggle("完美格挡窗口", true);
            // The frames come from the two ints at Guard+0x30, originally 6 and 4.
            Assert.Equal("6,4", Runtime.Call("PerfectGuardFrameValues"));
            Runtime.Call("SetPerfectGuardFrames", 12.0, 9.0);
            Assert.Equal("12,9", Runtime.Call("PerfectGuardFrameValues"));
            Toggle("完美格挡窗口", false);
            Assert.Equal(new[] { 6, 4 }, new[] { game.Int(game.Guard + 0x30), game.Int(game.Guard + 0x34) });
        }

        [Fact]
        public void ExecutionThresholdBonusAddsPointsAndRestores()
        {
            Toggle("处决阈值加成", true);
            Assert.Equal("0,0", Runtime.Call("ExecutionThresholdValues"));
            Runtime.Call("SetExecutionThresholds", 10.0, 25.5);
            // Points are hundredths added to the originals: 0.2 + 10/100 = 0.3 and 0.3 + 25.5/100
            // = 0.555.
            Assert.Equal("10,25.5", Runtime.Call("ExecutionThresholdValues"));
            Assert.Equal(0.3f, game.Float(game.Player + 0x31C), 5);
            Assert.Equal(0.555f, game.Float(game.Player + 0x320), 5);
            Toggle("处决阈值加成", false);
            Assert.Equal(new[] { 0.2f, 0.3f }, new[] { game.Float(game.Player + 0x31C), game.Float(game.Player + 0x320) });
        }

        [Fact]
        public void PerfectDodgeWindowReportsSetsAndRestores()
        {
            Toggle("完美闪避窗口", true);
            // The float at Dodge+0x30 holds seconds, so 0.15 reports as 150 and 400 is written as
            // 0.4.
            Assert.Equal("150", Runtime.Call("PerfectDodgeMilliseconds"));
            Runtime.Call("SetPerfectDodgeMilliseconds", 400.0);
            Assert.Equal(0.4f, game.Float(game.Dodge + 0x30));
            Toggle("完美闪避窗口", false);
            Assert.Equal(0.15f, game.Float(game.Dodge + 0x30));
        }

        [Fact]
        public void SaveAnywhereIsSetAndRestored()
        {
            Toggle("随地保存", true);
            Assert.Equal(1, game.Read(game.Player + 0x34D, 1)[0]);
            Toggle("随地保存", false);
            Assert.Equal(0, game.Read(game.Player + 0x34D, 1)[0]);
        }

        [Fact]
        public void ToggleOnFailuresLeaveTheFeatureOff()
        {
            // With no player object the toggle must fail with a message and leave the feature
            // inactive.
            var empty = new StandInGame(withPlayer: false);
            var error = Assert.Throws<Exception>(() => empty.Runtime.Toggle(empty.FeatureNamed("伤害倍率").Id, true));
            Assert.Contains("游戏场景", error.Message);
            Assert.False(empty.FeatureNamed("伤害倍率").Active);
            game.WriteFails = address => true;
            Assert.Throws<Exception>(() => Toggle("随地保存", true));
            Assert.False(game.FeatureNamed("随地保存").Active);
            // Even after a failing toggle the runtime is not left busy.
            Assert.False(Runtime.IsBusy);
        }

        [Fact]
        public void FailedRestoreIsKeptUntilWritesWorkAgain()
        {
            var speed = game.FeatureNamed("移动速度");
            Toggle("移动速度", true);
            Runtime.Call("SetPlayerSpeedFactor", speed.Id, 2.0);
            game.WriteFails = address => true;
            // With every write failing, turning off throws, yet the feature stays active and
            // flagged so its originals are kept.
            Assert.Throws<Exception>(() => Toggle("移动速度", false));
            Assert.True(speed.Active && speed.RecoveryRequired);
            Assert.Equal(1, Runtime.PendingRecoveryCount);
            // RestoreAll returns a message for the feature it still could not restore, starting
            // with its name and a colon.
            Assert.StartsWith("移动速度：", Runtime.RestoreAll().Single());
            game.WriteFails = address => false;
            Assert.Empty(Runtime.RestoreAll());
            Assert.False(speed.Active || speed.RecoveryRequired);
            Assert.Equal(600f, game.Float(game.Player + 0x308));
        }

        [Fact]
        public void ReplacedObjectIsReportedAndNotWrittenOnRestore()
        {
            int changed = 0;
            Runtime.Changed += () => changed++;
            Toggle("随地保存", true);
            // The slot now points at a copy with its serial raised by one; game.Player still names
            // the old, still-mapped memory.
            game.Replace(game.Player);
            changed = 0;
            Runtime.PollFeatureHealth();
            Assert.NotNull(game.FeatureNamed("随地保存").HealthError);
            // The poll raises Changed exactly once when it records the error.
            Assert.Equal(1, changed);
            Toggle("随地保存", false);
            Assert.False(game.FeatureNamed("随地保存").Active);
            // The off toggle succeeds but skips the write, so the old object's byte keeps its 1.
            Assert.Equal(1, game.Read(game.Player + 0x34D, 1)[0]);
        }

        [Fact]
        public void SetOnAFeatureThatIsOffThrows()
        {
            // A set call while its feature is off throws and writes nothing.
            Assert.ThrowsAny<Exception>(() => Runtime.Call("SetPerfectDodgeMilliseconds", 400.0));
            Assert.Equal(0.15f, game.Float(game.Dodge + 0x30));
        }
    }
}
