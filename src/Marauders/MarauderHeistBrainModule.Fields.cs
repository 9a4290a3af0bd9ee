using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using VikingAI.Tactics;
using VikingAI.Profiles;
using VikingAI.Core;
using VikingFactions.Configuration;
using VikingFactions.Core;

namespace VikingFactions.Marauders
{
    /// <summary>
    /// Marauder AI brain: init per-agent state, evaluate score, tick approach / siphon / flee.
    /// </summary>
    public sealed partial class MarauderHeistBrainModule : IAIBrainModule
    {
        /// <summary>Utility score reported while the heist has something to do.</summary>
        private const float HeistScore = 60f;

        /// <summary>
        /// Weak tables let entries disappear with their character and keep the dictionary from
        /// holding dead instances alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, RaiderState> _states = new ConditionalWeakTable<Character, RaiderState>();
    }
}
