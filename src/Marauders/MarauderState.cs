namespace VikingFactions.Marauders
{
    /// <summary>A raider's lifecycle state, stored as an int under VF_Raider_State.</summary>
    public enum MarauderState
    {
        Arriving = 0,
        Raiding = 1,
        Fleeing = 2,
        Dead = 3
    }

    /// <summary>
    /// RaiderCampDirector's names for values of the same key: outriders are spawned Returning, and march on the
    /// settlement; the warlord and guards are spawned Holding, and stay at camp.
    /// </summary>
    public enum RaiderState
    {
        Returning = MarauderState.Arriving,
        Holding = MarauderState.Dead
    }
}
