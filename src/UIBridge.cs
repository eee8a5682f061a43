using System.Collections.Generic;

namespace PBZ
{
    /// <summary>What the runtime needs from the desktop: in-game key presses and an audible notice.</summary>
    public sealed class UIBridge
    {
        readonly ScriptRuntime runtime;
        readonly HashSet<int> held = new HashSet<int>();
        public UIBridge(ScriptRuntime runtime) { this.runtime = runtime; }

        /// <summary>True once per press, and only while the game's window has the focus, so typing elsewhere never saves.</summary>
        public bool KeyPressed(int virtualKey)
        {
            var game = runtime.Memory.Process;
            uint pid;
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
            if (game == null || pid != game.Id || (Native.GetAsyncKeyState(virtualKey) & 0x8000) == 0) { held.Remove(virtualKey); return false; }
            return held.Add(virtualKey);
        }

        /// <summary>The player is in the game, not looking at this window, so the result is heard as well as logged.</summary>
        public void Notify(string text)
        {
            AppPaths.Log("[F7] " + text);
            System.Media.SystemSounds.Asterisk.Play();
        }
    }
}
