/*
 * Describes one raider faction as data: its identity and prefab names, global-key conditions, raid
 * and guard counts, default gear, camp pieces, bounty loot and the vanilla events it intercepts.
 * The interface declares only values and no behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingFactions.Marauders
{
    public interface IRaiderFactionDefinition
    {
        string FactionId { get; }
        string DisplayName { get; }
        string RaiderPrefabName { get; }
        string WarlordPrefabName { get; }
        bool UsesCustomHumanoidRig { get; }

        IReadOnlyList<string> RequiredGlobalKeys { get; }
        IReadOnlyList<string> ForbiddenGlobalKeys { get; }

        int MinRaidSize { get; }
        int MaxRaidSize { get; }
        int CampGuardCount { get; }

        string[] RaiderDefaultEquipment { get; }
        string[] WarlordDefaultEquipment { get; }

        IReadOnlyList<CampPieceEntry> CampPieces { get; }
        IReadOnlyList<BountyLootEntry> WarlordBountyTable { get; }
        IReadOnlyList<string> InterceptedVanillaEvents { get; }
    }
}
