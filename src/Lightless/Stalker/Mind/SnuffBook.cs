using System;
using System.Collections.Generic;

namespace Lightless.Stalker.Mind;

//when each of a character's own lanterns may next be put out, each tracked at its own time
internal sealed class SnuffBook
{
  readonly Dictionary<Guid, float> _readyAt = [];

  //false while snuffing is off, a snuff is running, or no lantern's last snuff has run out
  public bool Ready(in Frame frame, in CharacterSense target)
  {
    if (frame.Tuning.SnuffSeconds <= 0f || SnuffStates.IsRunning(target.Snuff))
    {
      return false;
    }
    var keys = target.OwnLanternKeys;
    // a character with no lanterns of its own counts as ready.
    if (keys == null || keys.Count == 0)
    {
      return true;
    }
    foreach (var key in keys)
    {
      // one lantern never snuffed, or past its time, is enough.
      if (!_readyAt.TryGetValue(key, out var readyAt) || frame.Now >= readyAt)
      {
        return true;
      }
    }
    return false;
  }

  public void Started(in CharacterSense target, float readyAt)
  {
    if (target.OwnLanternKeys == null)
    {
      return;
    }
    // every lantern gets the same ready time.
    foreach (var key in target.OwnLanternKeys)
    {
      _readyAt[key] = readyAt;
    }
  }
}
