// Stand-in for the game entering a world and a player joining it: a scene load, then the server
// with its clock and the world's systems, the Game object (its Start runs on the first frame), and
// the local player.
using UnityEngine;

public static class GameWorld
{
    public const float FrameSeconds = 0.1f;
    private static long s_worlds;

    /// <summary>Enters a fresh world as its server, with this local player at the centre.</summary>
    public static Player Enter(string playerName)
    {
        Engine.LoadScene();
        Game.m_noMap = false;
        ZDOMan.instance = new ZDOMan(++s_worlds * 1000L);
        ZRoutedRpc.instance = new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Minimap>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<TextInput>();
        main.AddComponent<Chat>();
        main.AddComponent<Game>();
        Player player = SpawnPlayer(playerName);
        Engine.Step(FrameSeconds);
        return player;
    }

    /// <summary>Another player connects; from now on this game shows that player's screen: a new
    /// local player with a blank map.</summary>
    public static Player Join(string playerName)
    {
        ZNet.instance.AddPeer(playerName);
        GameObject screens = Minimap.instance.gameObject;
        Object.DestroyImmediate(Minimap.instance);
        screens.AddComponent<Minimap>();
        Game.m_noMap = false;
        return SpawnPlayer(playerName);
    }

    private static Player SpawnPlayer(string playerName)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.SetPlayerName(playerName);
        Player.m_localPlayer = player;
        return player;
    }
}
