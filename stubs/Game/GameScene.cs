// Stand-in for the game's levels: builds a small scene from the game stand-in's objects, as the game's
// own island and airport scenes would hold them. Used by the example and the tests.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScene
{
    public static DayNightManager DayNight;

    // The island at the given hour, with ground, a camera and the game's managers.
    public static void Island(float hour = 23f)
    {
        SceneManager.SetActiveSceneName("Island");
        GameHandler.IsOnIsland = true;
        GameHandler.IsOnIslandAndInitialized = true;
        Common(hour);
    }

    // The airport before departure.
    public static void Airport()
    {
        SceneManager.SetActiveSceneName("Airport");
        GameHandler.IsOnIsland = false;
        GameHandler.IsOnIslandAndInitialized = false;
        Common(12f);
        new GameObject("AirportCheckInKiosk").AddComponent<AirportCheckInKiosk>();
    }

    private static void Common(float hour)
    {
        GameItems.EnsurePrefabs();
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.localScale = new Vector3(200f, 1f, 200f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        var camera = new GameObject("MainCamera", typeof(Camera), typeof(MainCamera));
        camera.transform.position = new Vector3(0f, 1.6f, -3f);
        DayNight = new GameObject("DayNightManager").AddComponent<DayNightManager>();
        DayNight.timeOfDay = hour;
        new GameObject("AmbienceManager").AddComponent<AmbienceManager>();
        new GameObject("GUIManager").AddComponent<GUIManager>();
        new GameObject("SFX_Player").AddComponent<SFX_Player>();
    }

    public static Character Scout(string name, Vector3 position, bool local = false)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var character = go.AddComponent<Character>();
        if (local) Character.localCharacter = character;
        return character;
    }

    // The named item spawned in the character's hand.
    public static Item Hold(Character character, string itemName)
    {
        character.refs.items.SpawnItemInHand(itemName);
        return character.data.currentItem;
    }

    public static Campfire Campfire(Vector3 position, bool lit)
    {
        var campfire = new GameObject("Campfire").AddComponent<Campfire>();
        campfire.transform.position = position;
        if (lit) campfire.Light_Rpc(false, 0f);
        return campfire;
    }

    public static Luggage Luggage(Vector3 position)
    {
        var luggage = new GameObject("Luggage").AddComponent<Luggage>();
        luggage.transform.position = position;
        return luggage;
    }

    public static Scoutmaster Scoutmaster(Vector3 position)
    {
        var go = new GameObject("Scoutmaster");
        go.transform.position = position;
        go.AddComponent<Character>();
        return go.AddComponent<Scoutmaster>();
    }
}
