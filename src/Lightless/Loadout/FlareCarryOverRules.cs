namespace Lightless.Loadout {
	internal enum FlareCarryOverVerdict {
		Grant,
		NotPicked,
		Disabled,
		Revived,
		NotRunStart,
		AlreadyCarried,
		NotSpawnable,
		NoEmptyPocket
	}

	internal static class FlareCarryOverRules {
		/// <summary>
		/// Decides whether a flare gun also brings its flare along. The gun must have been
		/// picked and the feature enabled. It must not be a revive, and the run must have
		/// started with a wake on the beach. No flare gun may already be carried, the flare
		/// must be spawnable, and an empty pocket must be free. The first check that fails
		/// gives the verdict.
		/// </summary>
		public static FlareCarryOverVerdict DecideGrant(bool enabled, bool picked,
				bool revived, bool wokeOnBeach, bool carriesFlareGun,
				bool spawnable, bool hasEmptyPocket) {
			// The check order decides which verdict is reported when several fail. An unpicked gun
			// reads NotPicked even with the feature off, and a revived player already carrying a
			// gun reads Revived.
			if (!picked) {
				return FlareCarryOverVerdict.NotPicked;
			}
			if (!enabled) {
				return FlareCarryOverVerdict.Disabled;
			}
			if (revived) {
				return FlareCarryOverVerdict.Revived;
			}
			if (!wokeOnBeach) {
				return FlareCarryOverVerdict.NotRunStart;
			}
			if (carriesFlareGun) {
				return FlareCarryOverVerdict.AlreadyCarried;
			}
			if (!spawnable) {
				return FlareCarryOverVerdict.NotSpawnable;
			}
			return hasEmptyPocket ? FlareCarryOverVerdict.Grant : FlareCarryOverVerdict.NoEmptyPocket;
		}
	}
}
