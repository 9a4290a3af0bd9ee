namespace VikingFactions.Wayfarers
{
    /// <summary>A wayfarer's travel state, stored as an int under VF_WF_State.</summary>
    public enum WayfarerState
    {
        Moving = 0,
        Hospitality = 1,
        Departing = 2
    }
}
