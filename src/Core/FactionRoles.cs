/*
 * Declares Wayfarer and Marauder as NpcRoleFlags values cast from raw integers.
 */
using VikingAI.Profiles;

namespace VikingFactions.Core
{
    public static class FactionRoles
    {
        public const NpcRoleFlags Wayfarer = (NpcRoleFlags)65536;
        public const NpcRoleFlags Marauder = (NpcRoleFlags)131072;
    }
}
