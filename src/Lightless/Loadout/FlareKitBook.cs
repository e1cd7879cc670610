/*
 * Decides whether a scout gets a flare kit: airport requests always pass when enabled, and island
 * requests pass once per scout until Reset.
 */
using System.Collections.Generic;

namespace Lightless.Loadout {
	internal enum FlareKitVerdict {
		AcceptAirport,
		AcceptIsland,
		AlreadyGrantedThisRun,
		NotAllowedHere,
		Disabled
	}

	internal sealed class FlareKitBook {
		private readonly HashSet<int> _islandUsed = new HashSet<int>();

		public FlareKitVerdict TryAccept(bool enabled, bool inAirport, bool onIsland, int scoutId) {
			if (!enabled) {
				return FlareKitVerdict.Disabled;
			}
			// Airport grants are never recorded, so they never use up a scout's island grant.
			if (inAirport) {
				return FlareKitVerdict.AcceptAirport;
			}
			if (!onIsland) {
				return FlareKitVerdict.NotAllowedHere;
			}
			// Add returns false for an id already in the set, which gives the repeat verdict.
			return _islandUsed.Add(scoutId)
				? FlareKitVerdict.AcceptIsland
				: FlareKitVerdict.AlreadyGrantedThisRun;
		}

		/// <summary>
		/// Forgets the scouts that were granted a kit on the island.
		/// </summary>
		public void Reset() {
			_islandUsed.Clear();
		}
	}
}
