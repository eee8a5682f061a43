using System;
using System.Linq;
using Xunit;

namespace PBZ.Tests
{
    public class AccessoryTests
    {
        readonly StandInGame game = new StandInGame();
        ScriptRuntime Runtime => game.Runtime;
        long Id => game.FeatureNamed("饰品多选").Id;
        int[] EquippedIds() => Enumerable.Range(0, game.Int(game.Player + 0x340)).Select(i => game.Int(game.Equipped + i * 4)).ToArray();

        [Fact]
        public void SelectionIsWrittenUntilOffRestoresTheOriginalList()
        {
            Runtime.Toggle(Id, true);
            Assert.Equal(3, game.Int(game.Player + 0x348));
            var choices = AccessoryCatalog.Read(Runtime);
            // Only 101 is marked selected because it is the one id in the equipped list.
            Assert.Equal(new[] { "101:青玉坠:True", "102:赤铜铃:False", "103:玄铁环:False", "104:白骨符:False" }, choices.Select(c => c.Id + ":" + c.Name + ":" + c.Selected));
            Runtime.Call("SelectAccessoryIDs", "102\n104\n103");
            Assert.Equal(new[] { 102, 104, 103 }, EquippedIds());
            // The byte at Player+0x34C backs the pending flag: the selection sets it, and clearing
            // it by hand makes the call report false.
            Assert.True((bool)Runtime.Call("AccessoryPending"));
            game.Put(game.Player + 0x34C, new byte[] { 0 });
            Assert.False((bool)Runtime.Call("AccessoryPending"));
            Runtime.Toggle(Id, false);
            Assert.Equal(new[] { 101 }, EquippedIds());
            Assert.Equal(1, game.Int(game.Player + 0x348));
            Assert.Equal(1, game.Read(game.Player + 0x34C, 1)[0]);
        }

        [Fact]
        public void InvalidOrFailedSelectionsLeaveTheListAsItWas()
        {
            Runtime.Toggle(Id, true);
            // Each is refused for a different rule: 999 is not owned, 102 repeats, and four ids
            // are more than the three the list is set up for.
            foreach (var ids in new[] { "102\n999", "102\n102", "101\n102\n103\n104" })
            {
                Assert.Throws<Exception>(() => Runtime.Call("SelectAccessoryIDs", ids));
                Assert.Equal(new[] { 101 }, EquippedIds());
                Assert.Equal(0, game.Read(game.Player + 0x34C, 1)[0]);
            }
            // The ids are written first; when the count then fails, they are put back.
            game.WriteFails = address => address == game.Player + 0x340;
            Assert.Throws<Exception>(() => Runtime.Call("SelectAccessoryIDs", "102\n103"));
            Assert.Equal(new[] { 101 }, EquippedIds());
        }
    }
}
