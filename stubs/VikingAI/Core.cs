// Stand-in for the VikingAI framework's core and tactics: the piece registry and the brain pipeline that runs brain modules.
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Core
{
    /// <summary>The live pieces NPCs use.</summary>
    public static class PieceRegistry
    {
        public static IEnumerable<Container> Containers => Object.FindObjectsOfType<Container>();
        public static IEnumerable<Fireplace> Fireplaces => Object.FindObjectsOfType<Fireplace>();
        public static IEnumerable<Chair> Chairs => Object.FindObjectsOfType<Chair>();
        public static IEnumerable<Bed> Beds => Object.FindObjectsOfType<Bed>();
    }
}

namespace VikingAI.Tactics
{
    public interface IAIBrainModule
    {
        string Id { get; }
        float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile);
        bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt);
    }

    public static class BrainPipeline
    {
        private static readonly List<IAIBrainModule> s_modules = new List<IAIBrainModule>();

        public static IReadOnlyList<IAIBrainModule> Modules => s_modules;

        public static void RegisterModule(IAIBrainModule module) => s_modules.Add(module);

        /// <summary>The module with the highest utility above zero gets this frame's tick.</summary>
        public static IAIBrainModule TickAgent(Character character, float dt)
        {
            var ai = character.GetBaseAI();
            if (ai == null) return null;
            var profile = AgentProfileRegistry.GetProfile(character);
            IAIBrainModule best = null;
            float bestScore = 0f;
            foreach (var m in s_modules)
            {
                float score = m.EvaluateUtility(ai, character, profile);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = m;
                }
            }
            best?.Tick(ai, character, profile, dt);
            return best;
        }
    }
}
