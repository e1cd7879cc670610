/*
 * Maps a character to a CharacterId from its Photon view ID, or its instance ID if it has no view,
 * and finds characters by a linear search.
 */
using Lightless.Stalker.Mind;

namespace Lightless.Stalker;

internal static class CharacterMap
{
    public static CharacterId IdOf(Character character) =>
        new(character.photonView != null ? character.photonView.ViewID : character.GetInstanceID());

    public static Character Find(CharacterId id)
    {
        foreach (var character in Character.AllCharacters)
            if (character != null && IdOf(character) == id)
                return character;
        return null;
    }
}
