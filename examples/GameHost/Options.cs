/*
 * Parses the host's command-line flags into settings that are read-only from outside. An unknown
 * flag, a flag without its value, or an inconsistent combination throws ArgumentException, which
 * the caller turns into the usage text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameHost;

/// <summary>The command line: one peer per process.</summary>
public sealed class Options
{
    public const string Usage =
        "usage: GameHost (--world NAME [--port N [--dedicated]] [--admins A,B] | --connect 127.0.0.1:N) [--name NAME] [--config DIR] [--no-mod]";

    public string World { get; private set; }
    public int Port { get; private set; }
    public bool Dedicated { get; private set; }
    public string Connect { get; private set; }
    public string Name { get; private set; } = "Player";
    public IReadOnlyList<string> Admins { get; private set; } = Array.Empty<string>();
    public string ConfigDir { get; private set; }
    public bool NoMod { get; private set; }

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            // Value consumes the next argument by advancing the loop index, so "--port 2456" reads
            // 2456 and the loop resumes after it. A flag in last place throws.
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            // A repeated flag overwrites the earlier value.
            switch (args[i])
            {
                case "--world": options.World = Value(); break;
                case "--port": options.Port = int.Parse(Value()); break;
                case "--dedicated": options.Dedicated = true; break;
                case "--connect": options.Connect = Value(); break;
                case "--name": options.Name = Value(); break;
                // Entries are trimmed and empty ones dropped, e.g. "a, ,b" gives [a, b].
                case "--admins": options.Admins = Value().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); break;
                case "--config": options.ConfigDir = Value(); break;
                case "--no-mod": options.NoMod = true; break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        // Exactly one of --world and --connect must be given; both or neither fail.
        if ((options.World == null) == (options.Connect == null)) throw new ArgumentException("give either --world or --connect");
        if (options.Dedicated && options.Port <= 0) throw new ArgumentException("--dedicated needs --port");
        return options;
    }
}
