using System.Collections.Generic;
using System.Numerics;

namespace Lightless.Stalker.Mind
{
    /// <summary>
    /// Record struct equality compares every field, but OwnLanternKeys is compared by list
    /// reference, not by its contents.
    /// </summary>
    internal readonly record struct CharacterSense(
        CharacterId Id,
        string Name,
        Vector3 Center,
        Vector3 Head,
        Vector3 Look,
        bool IsBody,
        bool Bot,
        bool Dead,
        bool Valid,
        bool Down,
        Exposure Exposure,
        float Hunt,
        bool Alone,
        SnuffState Snuff,
        IReadOnlyList<System.Guid> OwnLanternKeys,
        Vector3? HeldFlame,
        Vector3? Wall = null)
    {
        // There is no flag, no state and no timer - the wall is the fact.
        public bool Climbing => Wall != null;
    }
}
