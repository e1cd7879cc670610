using System;
using System.Collections.Generic;

namespace Lightless.Stalker.Mind;

//the dark, and the distance it should keep, kept per character
internal sealed class Track
{
  public float Dark;//how long it has been in the dark, weighted by its encounter rate
  public float Gap;//the distance it keeps, drawn again each time the old one is met
}

internal sealed class Tracks
{
  readonly Dictionary<CharacterId, Track> _byCharacter = [];
  readonly List<CharacterId> _gone = [];

  public IReadOnlyDictionary<CharacterId, Track> All => _byCharacter;

  public bool TryGet(CharacterId id, out Track track) => _byCharacter.TryGetValue(id, out track);

  //reads the frame, and rolls a gap once for a character seen before it has one
  public void Step(in Frame frame, float dt, Func<CharacterSense, float> rollGap)
  {
    foreach (var sense in frame.Characters)
    {
      if (sense.Valid)
      {
        if (!_byCharacter.TryGetValue(sense.Id, out var track))
        {
          // the gap is rolled only on first sight; every later gap comes through Reset.
          track = new Track { Gap = rollGap(sense) };
          _byCharacter.Add(sense.Id, track);
        }
        // dark grows by dt times the rate, so a rate of 0.5 over 2 seconds adds 1.
        track.Dark += dt * StalkerRules.EncounterRate(sense.Exposure, frame.Tuning.LitEncounterRate, sense.Alone);
      }
    }
    //a character that has gone keeps nothing of the fear with it
    foreach (var id in _byCharacter.Keys)
    {
      if (frame.Find(id) == null)
      {
        _gone.Add(id);
      }
    }
    foreach (var id in _gone)
    {
      _byCharacter.Remove(id);
    }
    // _gone is kept and emptied so each step starts with no ids in it.
    _gone.Clear();
  }

  //met, its dark clock starts over, and the distance it keeps is drawn again
  public void Reset(CharacterId id, float gap)
  {
    if (_byCharacter.TryGetValue(id, out var track))
    {
      track.Dark = 0f;
      track.Gap = gap;
    }
  }

  public void Reprieve(float scale)
  {
    // only the gap is rescaled; the dark clock is left as it stands.
    foreach (var track in _byCharacter.Values)
    {
      track.Gap = StalkerRules.ReprieveGap(track.Gap, scale);
    }
  }
}
