using System.Collections.Generic;

namespace Lightless.Stalker.Mind;

/// <summary>
/// An immutable snapshot of everything the mind may know this frame: time, body, the characters
/// it's allowed to perceive, and at most one order. Nothing is mutable.
/// </summary>
internal readonly record struct Frame(
    float Now,
    float Dt,
    Tuning Tuning,
    BodySense Body,
    IReadOnlyList<CharacterSense> Characters,
    Order? Order = null,
    /// <summary>The presentation found out that the flare went off.</summary>
    CharacterId? FlareHit = null)
{
    /// <summary>
    /// The first match wins if an id repeats.
    /// </summary>
    public CharacterSense? Find(CharacterId id)
    {
        // A default Frame has null Characters, so this check makes Find return null instead of
        // throwing.
        for(var i = 0; Characters != null && i < Characters.Count; i++)
        {
            if(Characters[i].Id == id) return Characters[i];
        }
        return null;
    }
}
