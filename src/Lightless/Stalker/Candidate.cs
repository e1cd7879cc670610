namespace Lightless.Stalker;

// A survivor the stalker could go for, as StalkerRules.Compare ranks them.
// OwnLantern: lit by their own lantern, which ranks first.
internal readonly record struct Candidate(float Hunt, bool Alone, float NearestOther, bool OwnLantern = false);
