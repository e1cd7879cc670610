namespace Lightless.Hazards;

// Strongest keeps the larger value, so None stays lowest.
internal enum HazardKind
{
	None = 0,
	Spores,
	Poison,
}

internal enum ScopeStep
{
	Climb,
	Use,
	GiveUp,
}
