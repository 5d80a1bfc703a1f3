using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit.Sdk;

namespace Plugin.Tests;

/// <summary>
/// One stand-in game process, started as a player starts it, driven by typed lines. Each
/// expectation waits, with a time limit, for a printed line after the last one it matched.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// A config section that turns on the host's debug commands; tests pass it as the host's config
    /// to Lobby.
    /// </summary>
    public const string Debug = "[Debug]\nDebugCommands = true\n";

    private static readonly string Program = FindGame();
    private readonly Process _process;
    private readonly List<string> _lines = new List<string>();
    /// <summary>
    /// The index of the next printed line that Expect will look at; each match moves it one past
    /// the matched line. It is read and written only while the lock on _lines is held.
    /// </summary>
    private int _cursor;

    public string Folder { get; }
    public string Name { get; private set; }
    public int Port { get; }

    public Game(int port, string config = null, params string[] options)
    {
        Port = port;
        // Each game gets a fresh folder as its working directory, so the config below lands at
        // BepInEx/config/hogtied.cfg inside it; Dispose deletes the folder.
        Folder = Directory.CreateTempSubdirectory("hogtied-").FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "hogtied.cfg"), config);
        }
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Program, "--port", port.ToString() }.Concat(options))
        {
            info.ArgumentList.Add(arg);
        }
        _process = Process.Start(info);
        // This handler runs on another thread. PulseAll wakes any WaitFor blocked on the lock, and
        // a null Data, which marks the end of the output stream, is stored as "<exit>".
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_lines)
            {
                _lines.Add(e.Data ?? "<exit>");
                Monitor.PulseAll(_lines);
            }
        };
        _process.BeginOutputReadLine();
    }

    /// <summary>Starts a host and players, e.g. "Alice 1", "Dave 4 --vanilla", and joins them in order.</summary>
    public static Game[] Lobby(string hostConfig, params string[] players)
    {
        var port = FreePort();
        // Every process is started before anyone joins, and only the first one gets hostConfig.
        // The options are the words after the name and number, so "Dave 4 --vanilla" gives
        // ["--vanilla"] and "Alice 1" gives none.
        var games = players.Select((p, i) => new Game(port, i == 0 ? hostConfig : null, p.Split(' ').Skip(2).ToArray())).ToArray();
        for (var i = 0; i < games.Length; i++)
        {
            var words = players[i].Split(' ');
            games[i].Name = words[0];
            games[i].Expect("The game is ready");
            // The first game sends "host Alice 1" and later ones send, for example, "join Bob 2",
            // in the order the players were listed.
            games[i].Send($"{(i == 0 ? "host" : "join")} {words[0]} {words[1]}");
            games[i].Expect($"^{words[0]} is in the lobby");
            // A --vanilla player runs without the plugin, so the host never prints a hello line
            // for them.
            if (i > 0 && !players[i].Contains("--vanilla"))
            {
                games[0].Expect($"Hello from client \\d+ \\({words[0]}\\)");
            }
        }
        return games;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and then
        // released for the games to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Types a line and returns what the game printed for it, up to the next frame's barrier.</summary>
    public string Do(string line)
    {
        // The returned text runs from the cursor as it was before the command up to and including
        // the "0 seconds pass" barrier line. It also includes any line printed earlier that no
        // Expect has used yet.
        var from = _cursor;
        Send(line);
        Send("wait 0");
        Expect("^0 seconds pass");
        lock (_lines)
        {
            return string.Join("\n", _lines.Skip(from).Take(_cursor - from));
        }
    }

    public string Expect(string pattern, int seconds = 20)
    {
        var regex = new Regex(pattern);
        string match = null;
        WaitFor(() =>
        {
            // Lines checked here without a match are passed over for good, because the cursor
            // stays where the loop left it.
            for (; _cursor < _lines.Count; _cursor++)
            {
                if (regex.IsMatch(_lines[_cursor]))
                {
                    match = _lines[_cursor++];
                    return true;
                }
            }
            return false;
        }, $"no line matching '{pattern}'", seconds);
        return match;
    }

    /// <summary>Waits until the game has printed the text anywhere, before or after the last match.</summary>
    public void Saw(string text, int seconds = 20)
        => WaitFor(() => _lines.Any(l => l.Contains(text)), $"never printed '{text}'", seconds);

    // Checks again each time the game prints a line, until the time limit.
    private void WaitFor(Func<bool> found, string failure, int seconds)
    {
        // Monitor.Wait gives up the lock, so the output handler can add lines, and takes it back
        // when a pulse arrives or the time left runs out. The loop then checks again, so the
        // exception is thrown only after the deadline has passed.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (!found())
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    throw new XunitException($"{Name}: {failure} in {seconds}s. It printed:\n{string.Join("\n", _lines)}");
                }
                Monitor.Wait(_lines, left);
            }
        }
    }

    public string All()
    {
        lock (_lines)
        {
            return string.Join("\n", _lines);
        }
    }

    public void Dispose()
    {
        try
        {
            Send("quit");
            // Quit is asked for first; if the process is still running after five seconds,
            // Kill(true) ends it and any processes it started.
            if (!_process.WaitForExit(5000))
            {
                _process.Kill(true);
            }
        }
        catch (Exception)
        {
            // Already gone.
        }
        // This runs even when sending quit threw, so the folder is always removed.
        Directory.Delete(Folder, true);
    }

    private static string FindGame()
    {
        // tests/Plugin.Tests/bin/CONFIG/TFM -> stubs/Game/bin/CONFIG/TFM, built by the project reference.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five Parent steps go from the TFM folder up through CONFIG, bin, Plugin.Tests and tests
        // to the root. The game's path then reuses the same CONFIG and TFM names.
        var root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
        return Path.Combine(root, "stubs", "Game", "bin", bin.Parent.Name, bin.Name, "Game.dll");
    }
}

/// <summary>Closes every game a test started, however it ends.</summary>
public abstract class Played : IDisposable
{
    private readonly List<Game> _games = new List<Game>();

    protected Game[] Lobby(string hostConfig, params string[] players)
    {
        var games = Game.Lobby(hostConfig, players);
        _games.AddRange(games);
        return games;
    }

    /// <summary>
    /// The game is only waited on until it is ready; it neither hosts nor joins, so the test has to
    /// do that itself.
    /// </summary>
    protected Game Start(int port, string config = null, params string[] options)
    {
        var game = new Game(port, config, options);
        _games.Add(game);
        game.Expect("The game is ready");
        return game;
    }

    public void Dispose()
    {
        foreach (var game in _games)
        {
            game.Dispose();
        }
    }
}
