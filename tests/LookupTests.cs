using System;
using System.Linq;
using Xunit;

namespace PBZ.Tests
{
    public class LookupTests
    {
        readonly StandInGame game = new StandInGame();
        UnrealObjectLookup Lookup() => new UnrealObjectLookup(game.Memory);
        long[] Find(UnrealObjectLookup lookup, string specification) => lookup.Find(game.Memory.ObjectChunks, game.Memory.ObjectCount, game.Memory.NamePool, specification);

        [Fact]
        public void FindsObjectsByNameAndClass()
        {
            // Number 8 is written with suffix _7, so door answers to Door_7 and not Door_6; gate
            // has number 0 and no suffix.
            long door = game.Add("Door", "BP_Door_C", 8), gate = game.Add("青石门", "BP_Door_C");
            // Same name and number as door but another class, so it must never match.
            game.Add("Door", "BP_Lamp_C", 8);
            var lookup = Lookup();
            Assert.Equal(new[] { door }, Find(lookup, "Door_7\tBP_Door_C"));
            Assert.Equal(new[] { gate }, Find(lookup, "青石门\tBP_Door_C"));
            Assert.Empty(Find(lookup, "青石门\tBP_Lamp_C"));
            Assert.Empty(Find(lookup, "Door_6\tBP_Door_C"));
        }

        [Fact]
        public void BadSpecificationsThrow()
        {
            var lookup = Lookup();
            Assert.Throws<Exception>(() => Find(lookup, "Door_7 BP_Door_C"));
            // Two lines sharing the name Door are rejected even though their classes differ.
            Assert.Throws<Exception>(() => Find(lookup, "Door\tBP_Door_C\nDoor\tBP_Lamp_C"));
            // Sixty-five well-formed, distinct lines are still too many.
            Assert.Throws<Exception>(() => Find(lookup, string.Join("\n", Enumerable.Range(0, 65).Select(i => "Door" + i + "\tBP_Door_C"))));
        }

        [Fact]
        public void SecondCallReusesItsCacheAndSeesNewObjects()
        {
            long first = game.Add("Door", "BP_Door_C");
            for (int i = 0; i < 20; i++) game.Add("Lamp", "BP_Lamp_C", (uint)i);
            var lookup = Lookup();
            Assert.Equal(new[] { first }, Find(lookup, "Door\tBP_Door_C"));
            int parsed = lookup.LastParsedObjects;
            long second = game.Add("Door", "BP_Door_C");
            Assert.Equal(new[] { first, second }, Find(lookup, "Door\tBP_Door_C"));
            // The second scan parses fewer objects than the first, even with 26 table entries
            // against 25, yet still finds the new door.
            Assert.True(lookup.LastParsedObjects < parsed);
        }

        [Fact]
        public void TableChangeDuringScanThrows()
        {
            long door = game.Add("Door", "BP_Door_C");
            for (int i = 0; i < 300; i++) game.Add("Lamp", "BP_Lamp_C");
            int calls = 0;
            // Checkpoints come at the chunk's start, then every 256 slots: the third one falls after the door was matched.
            game.Memory.ScanCheckpoint = () => { if (++calls == 3) game.Replace(door); };
            var error = Assert.Throws<Exception>(() => Find(Lookup(), "Door\tBP_Door_C"));
            Assert.Contains("查找期间游戏对象发生变化", error.Message);
        }
    }
}
