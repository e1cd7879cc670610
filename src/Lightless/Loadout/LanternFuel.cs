using UnityEngine;
using Lightless.Lighting;

namespace Lightless.Loadout {
	/// <summary>
	/// Sets the starting fuel of the lantern prefabs from the settings.
	/// </summary>
	/// <remarks>
	/// The plain lantern takes its fuel in seconds, and a value of zero or less keeps its
	/// original fuel. The faerie lantern's original fuel is scaled instead. Each prefab's
	/// original fuel is captured once it is found on the island and is put back on restore.
	/// </remarks>
	internal static class LanternFuel {
		private const string LanternPrefabName = "Lantern";
		private static readonly Tank LanternTank = new Tank("Lantern");
		private static readonly Tank FaerieTank = new Tank("Lantern_Faerie");

		public static void Tick() {
			Settings settings = Plugin.Settings;
			LanternTank.TickSeconds(settings.LanternFuelSeconds.Value);
			FaerieTank.TickScaled(settings.FaerieLanternFuelScale.Value);
		}

		public static void Restore() {
			LanternTank.Restore();
			FaerieTank.Restore();
		}

		private sealed class Tank {
			private readonly string _prefabName;
			private Lantern _prefab;
			private float _vanillaFuel;

			public Tank(string prefabName) {
				_prefabName = prefabName;
			}

			public void TickSeconds(float seconds) {
				if (Capture()) {
					// A value of zero or less puts back the captured original.
					_prefab.startingFuel = seconds > 0f ? seconds : _vanillaFuel;
				}
			}

			public void TickScaled(float scale) {
				if (Capture()) {
					_prefab.startingFuel = TankRules.Scaled(_vanillaFuel, scale);
				}
			}

			private bool Capture() {
				// Once captured, the same prefab is reused off the island too. A destroyed prefab
				// compares equal to null in Unity and is captured again on the island.
				if (_prefab != null) {
					return true;
				}
				if (!GameHandler.IsOnIsland || !ItemDatabase.TryGetItem(_prefabName, out Item item) || !item.TryGetComponent(out Lantern lantern)) {
					return false;
				}
				_prefab = lantern;
				// This is read before the tank ever writes the field, so it holds the prefab's own
				// value.
				_vanillaFuel = lantern.startingFuel;
				return true;
			}

			public void Restore() {
				if (_prefab != null) {
					_prefab.startingFuel = _vanillaFuel;
				}
				// Cleared so the next capture reads the fuel afresh.
				_prefab = null;
			}
		}
	}

	internal static class LanternReach {
		private static readonly System.Collections.Generic.Dictionary<Light, float> Vanilla = new System.Collections.Generic.Dictionary<Light, float>();

		/// <summary>
		/// Scales an enclosed lantern's light range by the setting. The light's original
		/// range is remembered the first time it is seen.
		/// </summary>
		public static void Apply(Lantern lantern) {
			Light light = lantern.lanternLight;
			Item item = lantern.item;
			if (light == null || item == null) {
				return;
			}
			if (!Lightless.Lighting.Lights.IsEnclosedLantern(item, out _)) {
				return;
			}
			// Only the first range seen is kept, so repeated calls don't compound. A range of 10
			// at scale 1.5 stays at 15, not 22.5.
			if (!Vanilla.TryGetValue(light, out float vanilla)) {
				vanilla = light.range;
				Vanilla[light] = vanilla;
			}
			light.range = vanilla * Plugin.Settings.LanternRangeScale.Value;
		}

		public static void Restore() {
			foreach (System.Collections.Generic.KeyValuePair<Light, float> restored in Vanilla) {
				// Destroyed lights compare equal to null in Unity and are skipped.
				if (restored.Key != null) {
					restored.Key.range = restored.Value;
				}
			}
			Vanilla.Clear();
		}
	}
}
