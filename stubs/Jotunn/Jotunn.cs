// Stand-in for Jotunn, the modding library: its plug-in (Main), ConsoleCommand, CommandManager and PrefabManager.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Once the game's vanilla prefabs exist (the first frame after loading), the prefab event is raised.</summary>
        private void Start()
        {
            if (ObjectDB.instance != null && ZNetScene.instance != null) PrefabManager.RaiseVanillaPrefabsAvailable();
            CommandManager.Instance.RegisterPending();
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>A cheat command runs only after devcommands, as the game's own cheats do.</summary>
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly List<ConsoleCommand> m_commands = new List<ConsoleCommand>();
        private readonly List<ConsoleCommand> m_pending = new List<ConsoleCommand>();

        public IReadOnlyList<ConsoleCommand> CustomCommands => m_commands;

        /// <summary>Adds the command to the game console, or as soon as the console exists.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            m_commands.Add(cmd);
            m_pending.Add(cmd);
            RegisterPending();
        }

        internal void RegisterPending()
        {
            if (global::Console.instance == null) return;
            foreach (var cmd in m_pending)
            {
                var c = cmd;
                global::Console.instance.AddCommand(c.Name, c.Help, c.IsCheat, c.Run);
            }
            m_pending.Clear();
        }
    }

    public static class PrefabManager
    {
        private static bool s_raised;

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable()
        {
            if (s_raised) return;
            s_raised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }
}
