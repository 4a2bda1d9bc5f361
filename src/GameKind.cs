namespace SamModOrganizer
{
    /// <summary>
    /// The five games, in the order the switch button cycles through them; the values run 0..4
    /// with no gap because the cycling wraps with (int)kind % count.
    /// </summary>
    public enum GameKind
    {
        Fusion = 0,
        SiberianMayhem = 1,
        SeriousSam4 = 2,
        BFE = 3,
        TSEHD = 4
    }
}
