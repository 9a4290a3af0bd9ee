/*
 * Checks that starting the plugin has registered the Wayfarer and Marauder brain modules and
 * virtual tasks, the `vf` console command, the wayfarer interaction handler and three spawnable
 * prefabs. It then spawns a marauder and checks that the director begins tracking its ZDO only
 * after one frame has run.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.NPC.Dialogue;
using VikingAI.Simulation;
using VikingAI.Tactics;
using VikingFactions.Marauders;
using VikingFactions.Telemetry;
using VikingFactions.Wayfarers;
using Xunit;

namespace VikingFactions.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void PluginStartWiresModulesTasksCommandHandlerPrefabsAndPatches()
        {
            Assert.Contains(BrainPipeline.Modules, m => m is WayfarerBrainModule);
            Assert.Contains(BrainPipeline.Modules, m => m is MarauderHeistBrainModule);
            Assert.Contains(VirtualAgentDirector.Tasks, t => t is WayfarerVirtualTask);
            Assert.Contains(VirtualAgentDirector.Tasks, t => t is MarauderVirtualTask);
            Assert.Contains(CommandManager.Instance.CustomCommands, c => c is VikingFactionsConsoleCommand);
            Assert.True(global::Console.instance.HasCommand("vf"));
            Assert.Contains(NpcInteractionRegistry.Handlers, h => h is WayfarerInteractionHandler);
            // Each prefab must spawn as an object carrying a Character component.
            foreach (var prefab in new[] { "VF_Wayfarer", "VF_Marauder", "VF_Warlord" })
                Assert.NotNull(TestWorld.Spawn(prefab, 5, 5).GetComponent<Character>());

            // The Character.Start postfix registers a live raider with the director on its first frame.
            var zdo = TestWorld.ZdoOf(TestWorld.Spawn("VF_Marauder", 3, 3));
            zdo.Set("VF_Raider_State", (int)MarauderState.Holding);
            // The ZDO exists as soon as the marauder spawns, but tracking waits for its first
            // frame, so it must not be tracked before `FrameLoop.Step`.
            Assert.DoesNotContain(zdo, VirtualAgentDirector.Tracked);
            FrameLoop.Step();
            Assert.Contains(zdo, VirtualAgentDirector.Tracked);
        }
    }
}
