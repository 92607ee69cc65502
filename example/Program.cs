// The start: does the plug-in loader's part (a manager object kept across scenes, the plug-in added
// to it) and the game's part for one free-play round on the stand-ins, no more. Its output is the
// plug-in's log. Input: BepInEx/config/pelmevia.uch.luckywheel.cfg under the working folder, custom
// PNGs in textures/ beside UCHLuckyWheel.dll, and an optional random seed as the first argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0) UnityEngine.Random.InitState(int.Parse(args[0]));
        LoadPlugins();
        Level level = new Level();
        if (level.WheelPrefab == null)
        {
            Console.WriteLine("The game's block list has no \"Lucky Wheel\" block, so no round is played.");
            return;
        }
        level.Player2.StandAt(new Vector3(-6f, 0f));

        InventoryBook book = InventoryBook.Create();
        book.AddPage(InventoryPage.PageType.Blocks, "Triple Block", "4-Block", "5-Block", "6-Block");
        book.AddPage(InventoryPage.PageType.Platforms, "Triple Block", "5-Block");
        book.gameObject.SetActive(true);
        Placeable wheel = level.PlaceWheel(Vector3.zero, 1);
        book.gameObject.SetActive(false);

        PartyBox box = new GameObject("PartyBox").AddComponent<PartyBox>();
        box.ChoosePieces(5, new List<Placeable>());

        // Play: player 1 dances on the wheel until it has stopped, then runs to the goal if alive.
        level.Control.Phase = GameControl.GamePhase.Playing;
        Character player1 = level.Player1;
        level.StandOn(player1, wheel);
        player1.Dance(true);
        bool caught = false;
        for (int frame = 0; frame < 1000 && !(caught && !player1.Frozen); frame++)
        {
            EngineHost.Frame();
            caught |= player1.Frozen;
        }
        player1.Dance(false);
        player1.StandAt(new Vector3(20f, 0f));
        player1.ReachGoal();
        EngineHost.Frame();
        level.Control.Phase = GameControl.GamePhase.Scoring;
        for (int frame = 0; frame < 60; frame++) EngineHost.Frame();

        EngineHost.PressKey(KeyCode.F8);
        EngineHost.Frame();
        EngineHost.Quit();
    }

    /// <summary>The loader's part: every plug-in class of the DLL goes onto one manager object.</summary>
    public static GameObject LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "UCHLuckyWheel.dll"));
        foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(type);
        return manager;
    }
}

/// <summary>The game's part: a free-play level with its block list, an offline lobby hosted here,
/// the game control, the score keeper and two players.</summary>
public class Level
{
    public readonly PlaceableMetadataList List;
    public readonly LobbyManager Lobby;
    public readonly GameControl Control;
    public readonly ScoreKeeper Score;
    public readonly Character Player1 = Character.Spawn("Player1", 1, true), Player2 = Character.Spawn("Player2", 2, true);

    public Level()
    {
        GameSettings.GetInstance().GameMode = GameState.GameMode.FreePlay;
        var go = new GameObject("Level");
        List = go.AddComponent<PlaceableMetadataList>();
        Lobby = go.AddComponent<LobbyManager>();
        Lobby.client = NetworkServer.StartHost();
        Control = Lobby.CurrentGameController = go.AddComponent<GameControl>();
        Score = go.AddComponent<ScoreKeeper>();
    }

    /// <summary>The wheel as the game takes a block, by its index; null when the list gives none.</summary>
    public Placeable WheelPrefab => List.GetPlaceableByIndex(List.GetIndexForPlaceable("Lucky Wheel"));

    /// <summary>The wheel placed by that player.</summary>
    public Placeable PlaceWheel(Vector3 at, int player)
    {
        Placeable placed = Object.Instantiate(WheelPrefab, null);
        placed.transform.position = at;
        placed.Place(player, true, false);
        return placed;
    }

    /// <summary>The character's feet on top of the block, dx from its middle.</summary>
    public void StandOn(Character c, Placeable block, float dx = 0f) =>
        c.StandAt(new Vector3(block.transform.position.x + dx, block.GetComponentInChildren<BoxCollider2D>(false).bounds.max.y));
}
