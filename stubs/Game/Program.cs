// The stand-in game: a console program that plays the host program's part and no more. It starts
// BepInEx's chainloader, runs Unity's frame about fifty times a second, opens or joins a lobby and
// builds the ship, and turns each typed line into what a player's hands do. See README.md.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    private static readonly InputAction.CallbackContext Performed = new InputAction.CallbackContext { performed = true };
    private static readonly ConcurrentQueue<string> _input = new ConcurrentQueue<string>();
    private static NetworkManager _network;
    private static bool _lan;

    private static int Main(string[] args)
    {
        Boot(args);
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                _input.Enqueue(line);
            }
            _input.Enqueue("quit");
        }) { IsBackground = true }.Start();

        // One typed line a frame, so what it sets in motion is handled before the next.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            PlayerLoop.Step();
            if (_input.TryDequeue(out var line) && !Run(line.Trim()))
            {
                return 0;
            }
            var rest = 20 - (int)clock.ElapsedMilliseconds;
            Thread.Sleep(Math.Max(rest, 0));
            clock.Restart();
        }
    }

    /// <summary>What the game does at start: its managers, then BepInEx's chainloader.</summary>
    internal static void Boot(string[] args)
    {
        _lan = args.Contains("--lan");
        var port = Array.IndexOf(args, "--port");
        _network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        _network.Port = port >= 0 ? int.Parse(args[port + 1]) : 7777;
        _network.OnClientConnectedCallback += OnConnected;
        _network.OnClientDisconnectCallback += OnDisconnected;
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().disableSteam = _lan;
        if (!args.Contains("--vanilla"))
        {
            Chainloader.Start();
        }
        Console.WriteLine("The game is ready: host NAME [ACCOUNT] or join NAME [ACCOUNT].");
    }

    internal static bool Run(string line)
    {
        var space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        try
        {
            switch (verb)
            {
                case "":
                    break;
                case "quit":
                    Leave(false);
                    return false;
                case "host":
                case "join":
                    Open(verb == "host", rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "leave":
                    Leave(true);
                    break;
                case "wait":
                    Time.Skip(float.Parse(rest, CultureInfo.InvariantCulture));
                    Console.WriteLine($"{rest} seconds pass.");
                    break;
                case "press":
                    // The Input System's Keyboard has no Press method: its tests press keys
                    // through InputTestFixture instead.
                    if (!Keyboard.current.Press(rest))
                    {
                        Console.WriteLine($"There is no key {rest}.");
                    }
                    break;
                case "look":
                    Look();
                    break;
                default:
                    var me = GameNetworkManager.Instance.localPlayerController;
                    if (Ship.Root == null || me == null)
                    {
                        Console.WriteLine("You are not in a lobby.");
                    }
                    else
                    {
                        Play(verb, rest, me);
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"'{line}' failed: {e.Message}");
        }
        return true;
    }

    private static void Play(string verb, string rest, PlayerControllerB me)
    {
        switch (verb)
        {
            case "players":
                foreach (var (id, slot) in StartOfRound.Instance.ClientPlayerList.OrderBy(p => p.Key))
                {
                    var player = StartOfRound.Instance.allPlayerScripts[slot];
                    Console.WriteLine($"client {id}, slot {slot}: {player.playerUsername}, account {player.playerSteamId}");
                }
                break;
            case "say":
                HUDManager.Instance.SubmitChat(rest);
                break;
            case "use":
                var trigger = rest switch
                {
                    "lever" => Ship.LeverTrigger,
                    "terminal" => Ship.Terminal.terminalTrigger,
                    "lights" => Ship.LightSwitch,
                    "bell" => Ship.Bell,
                    _ => null,
                };
                if (trigger == null)
                {
                    Console.WriteLine("Use what? lever, terminal, lights or bell.");
                    return;
                }
                if (trigger == Ship.LeverTrigger)
                {
                    Ship.Lever.BeginHoldingInteractOnLever();
                }
                trigger.Interact(me.transform);
                break;
            case "type":
                if (!me.inTerminalMenu)
                {
                    Console.WriteLine("You are not at the terminal.");
                    return;
                }
                Ship.Terminal.screenText.text += rest;
                Ship.Terminal.textAdded = rest.Length;
                Ship.Terminal.OnSubmit();
                break;
            case "quitterminal":
                if (me.inTerminalMenu)
                {
                    Ship.Terminal.QuitTerminal(true);
                }
                break;
            case "grab":
                var item = rest == "shovel" ? Ship.Shovel : rest == "bottle" ? Ship.Bottle : null;
                if (item == null)
                {
                    Console.WriteLine("Grab what? shovel or bottle.");
                    return;
                }
                LookAt(me, item.transform.position);
                me.BeginGrabObject();
                break;
            case "activate":
                me.ActivateItem_performed(Performed);
                break;
            case "secondary":
                me.ItemSecondaryUse_performed(Performed);
                break;
            case "drop":
                me.DropAllHeldItemsAndSync(me.transform.position, me.localItemHolder.position, me.localItemHolder.eulerAngles,
                    me.playerEye.position, me.playerEye.eulerAngles);
                break;
            case "build":
                LookAt(me, Ship.Furniture.transform.position);
                ShipBuildModeManager.Instance.EnterBuildMode(Performed);
                break;
            case "place":
                ShipBuildModeManager.Instance.PlaceShipObject();
                break;
            case "store":
                ShipBuildModeManager.Instance.StoreObjectLocalClient();
                break;
            case "noise":
                Ship.Desk.DetectNoise();
                break;
            default:
                Console.WriteLine($"Unknown command: {verb}");
                break;
        }
    }

    // The player stands a little in front of the thing and looks straight at it.
    private static void LookAt(PlayerControllerB me, Vector3 target)
    {
        var camera = me.gameplayCamera.transform;
        camera.position = target - new Vector3(0f, 0f, 1.5f);
        camera.forward = Vector3.forward;
    }

    private static void Look()
    {
        foreach (var line in GUI.Drawn.SelectMany(t => t.Split('\n')))
        {
            Console.WriteLine($"screen| popup: {line}");
        }
        if (HUDManager.Instance != null)
        {
            Console.WriteLine($"screen| tip: {HUDManager.Instance.LastTip}");
            foreach (var line in HUDManager.Instance.ChatLines.TakeLast(5))
            {
                Console.WriteLine($"screen| chat: {line}");
            }
        }
        if (GameNetworkManager.Instance.localPlayerController?.inTerminalMenu == true)
        {
            Console.WriteLine($"screen| terminal: {Ship.Terminal.screenText.text}");
        }
        Console.WriteLine("screen| end");
    }

    private static void Open(bool host, string[] words)
    {
        if (_network.IsListening)
        {
            Console.WriteLine("You are already in a lobby.");
            return;
        }
        if (words.Length == 0)
        {
            Console.WriteLine($"Usage: {(host ? "host" : "join")} NAME [ACCOUNT]");
            return;
        }
        _network.ConnectionData = Encoding.UTF8.GetBytes(words[0] + "\n" + (words.Length > 1 ? words[1] : "0"));
        GameNetworkManager.Instance.disableSteam = _lan;
        try
        {
            if (host)
            {
                // Netcode's StartHost and StartClient report a start that fails by returning
                // false, not by throwing a SocketException. Here their result is ignored, and the
                // shutdown and message below follow only from that exception.
                _network.StartHost();
            }
            else
            {
                _network.StartClient();
            }
        }
        catch (SocketException e)
        {
            _network.Shutdown();
            Console.WriteLine($"Could not {(host ? "open" : "join")} the lobby: {e.Message}");
        }
    }

    private static void OnConnected(ulong clientId)
    {
        // This game's own connection builds its ship; the host then seats whoever connected, itself included.
        if (clientId == _network.LocalClientId)
        {
            Ship.Build();
            Console.WriteLine(_network.IsServer ? $"You opened a lobby on port {_network.Port}." : $"You joined the lobby as client {clientId}.");
        }
        if (_network.IsServer)
        {
            StartOfRound.Instance.OnClientConnect(clientId);
        }
    }

    private static void OnDisconnected(ulong clientId)
    {
        if (_network.IsServer)
        {
            StartOfRound.Instance.OnClientDisconnect(clientId);
            return;
        }
        Console.WriteLine("The host closed the lobby.");
        EndSession();
    }

    private static void Leave(bool say)
    {
        if (!_network.IsListening && Ship.Root == null)
        {
            if (say)
            {
                Console.WriteLine("You are not in a lobby.");
            }
            return;
        }
        _network.Shutdown();
        EndSession();
        Console.WriteLine("You left the lobby.");
    }

    private static void EndSession()
    {
        Ship.Destroy();
        GameNetworkManager.Instance.localPlayerController = null;
        GameNetworkManager.Instance.gameHasStarted = false;
        GameNetworkManager.Instance.disableSteam = _lan;
    }
}
