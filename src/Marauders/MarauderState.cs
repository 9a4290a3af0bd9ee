namespace VikingFactions.Marauders
{
    /// <summary>
    /// A raider's lifecycle state, stored as an int under VF_Raider_State. Outriders are spawned
    /// Arriving and march on the settlement; the warlord and guards are spawned Holding and stay at
    /// camp, as raiders home from a heist do.
    /// </summary>
    public enum MarauderState
    {
        Arriving = 0,
        Raiding = 1,
        Fleeing = 2,
        Holding = 3
    }
}
