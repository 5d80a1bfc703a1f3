using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Plugin.Tests;

[CollectionDefinition("in this process", DisableParallelization = true)]
public class InThisProcess
{
}

/// <summary>
/// The stand-in game started in this process, its chainloader loading the plugin, hosting as Alice.
/// Other players are seated by the game's own OnClientConnect, and what they send arrives through
/// the same RPC handlers and message handlers a real connection reaches.
/// </summary>
public static class Here
{
    private static readonly StringWriter Output = new StringWriter();

    static Here()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("hogtied-config-").FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "hogtied.cfg"), Game.Debug);
        Console.SetOut(TextWriter.Synchronized(Output));
        global::Program.Boot(new[] { "--port", Game.FreePort().ToString() });
    }

    public static List<string> Chat => HUDManager.Instance.ChatLines;

    /// <summary>A new lobby, hosted by Alice with account 1.</summary>
    public static void Host()
    {
        global::Program.Run("leave");
        global::Program.Run("host Alice 1");
        Frames(2);
    }

    public static void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            PlayerLoop.Step();
        }
    }

    public static void Seat(ulong clientId, string name, ulong account)
    {
        NetworkManager.Singleton.ClientConnectionData[clientId] = Encoding.UTF8.GetBytes($"{name}\n{account}");
        StartOfRound.Instance.OnClientConnect(clientId);
    }

    public static void Unseat(ulong clientId) => StartOfRound.Instance.OnClientDisconnect(clientId);

    /// <summary>A chat line from that player, as their game sends it.</summary>
    public static void Say(ulong clientId, string text)
    {
        var slot = StartOfRound.Instance.ClientPlayerList[clientId];
        Deliver(HUDManager.Instance, 1201u, clientId, w =>
        {
            w.WriteValueSafe(text);
            w.WriteValueSafe(slot);
        });
    }

    public static void Deliver(NetworkBehaviour target, uint rpc, ulong sender, Action<FastBufferWriter> write = null)
    {
        var writer = new FastBufferWriter(64, Allocator.Temp, 65536);
        write?.Invoke(writer);
        target.__invoke(rpc, new FastBufferReader(writer, Allocator.Temp), sender);
    }

    public static void Message(string name, ulong sender, Action<FastBufferWriter> write)
    {
        var body = new FastBufferWriter(64, Allocator.Temp, 65536);
        write(body);
        var packed = CustomMessagingManager.Pack(name, body);
        NetworkManager.Singleton.CustomMessagingManager.Receive(sender, new FastBufferReader(packed, Allocator.Temp));
    }

    /// <summary>What the game and the plugin printed while the action ran.</summary>
    public static string Printed(Action action)
    {
        var from = Output.GetStringBuilder().Length;
        action();
        return Output.ToString().Substring(from);
    }
}
