namespace Lightless.Stalker.Mind;

// A character as the mind knows it: the network view id, or the instance id offline.
internal readonly record struct CharacterId(int Value);
