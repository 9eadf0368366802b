namespace BraleMex
{
    /// <summary>
    /// Turn phase of MatchState.phase, saved as an int. Draft (placement) must stay 0 because new
    /// matches never assign it. Reinforce, Place and Deploy are other spellings of Draft used
    /// by callers.
    /// </summary>
    public enum Phase
    {
        Draft = 0,
        Attack = 1,
        Fortify = 2,
        Finished = 3,
        Reinforce = Draft,
        Place = Draft,
        Deploy = Draft
    }
}
