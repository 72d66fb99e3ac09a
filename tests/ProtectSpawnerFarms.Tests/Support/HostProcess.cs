/*
 * Launches the GameHost example under dotnet with standard input, output and error redirected,
 * collecting every printed line into a list shared with the reader threads. Tests either run a
 * whole script with Run and slice the text afterwards with After, or keep the host alive and use
 * Command, which appends a uniquely numbered wait so one command's lines can be cut out of the
 * live output. WaitFor is the polling step both live paths rest on, and Quit ends the host by
 * closing its input, killing it if it runs on past a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit.Sdk;

namespace ProtectSpawnerFarms.Tests.Support;

/// <summary>examples/GameHost started as the README starts it, driven through standard input.</summary>
internal sealed class HostProcess : IDisposable
{
    private readonly Process m_process;
    private readonly List<string> m_lines = new();

    private HostProcess(string[] args)
    {
        // Output and error are both redirected and read asynchronously, so a full pipe never
        // stalls the host.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(GameHostDll);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        m_process = Process.Start(start)!;
        m_process.OutputDataReceived += (_, e) => Add(e.Data);
        m_process.ErrorDataReceived += (_, e) => Add(e.Data);
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();
    }

    private void Add(string line)
    {
        if (line == null) return;
        // Lines arrive on reader threads, so every access to m_lines takes its lock; a null marks
        // the end of a stream and is dropped.
        lock (m_lines) m_lines.Add(line);
    }

    public static HostProcess Start(params string[] args) => new(args);

    /// <summary>Runs a whole script to its end and returns everything the host printed.</summary>
    public static string Run(string[] args, params string[] commands)
    {
        using HostProcess host = Start(args);
        host.Send(commands);
        host.Send("quit");
        Assert(host.Quit() == 0, "the host exits 0", host);
        return host.Output;
    }

    public IReadOnlyList<string> Lines
    {
        get
        {
            // Returns a copy, so callers can enumerate while output keeps arriving.
            lock (m_lines) return m_lines.ToList();
        }
    }

    public string Output => string.Join("\n", Lines);

    /// <summary>
    /// The current line count, used as the start index for WaitFor and Command.
    /// </summary>
    public int Mark() => Lines.Count;

    public void Send(params string[] commands)
    {
        foreach (string command in commands) m_process.StandardInput.WriteLine(command);
        m_process.StandardInput.Flush();
    }

    /// <summary>The first line from the mark on that holds the text.</summary>
    public string WaitFor(string text, int from = 0, double seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            string found = Lines.Skip(from).FirstOrDefault(l => l.Contains(text, StringComparison.Ordinal));
            if (found != null) return found;
            // Stops early once the host has exited without printing the text, instead of waiting
            // out the full timeout.
            if (m_process.HasExited && Lines.Skip(from).All(l => !l.Contains(text, StringComparison.Ordinal))) break;
            Thread.Sleep(50);
        }
        throw new XunitException($"Waited for \"{text}\". Output:\n{Output}");
    }

    private static int s_commands;

    /// <summary>
    /// Sends a command, lets the game run for the settle time, and returns what the command printed.
    /// A unique wait marks the end, so commands queued before it don't confuse the reading.
    /// </summary>
    public List<string> Command(string command, double settle = 0.3)
    {
        // The settle time and a six digit counter run together: settle 0.3 on the first call gives
        // "> wait 0.3000001", a line no earlier command can have printed.
        string end = $"> wait {settle.ToString("0.0##", CultureInfo.InvariantCulture)}{Interlocked.Increment(ref s_commands):D6}";
        int mark = Mark();
        // The host is expected to echo each input line behind "> ", which is the line WaitFor
        // watches for.
        Send(command, end.Substring(2));
        WaitFor(end, mark);
        List<string> lines = Lines.Skip(mark).TakeWhile(l => l != end).ToList();
        // Keeps what follows the last echo of the command; with no echo LastIndexOf gives -1 and
        // the whole slice is kept.
        return lines.Skip(lines.LastIndexOf($"> {command}") + 1).ToList();
    }

    public int Quit()
    {
        try
        {
            m_process.StandardInput.Close();
        }
        catch (IOException)
        {
        }
        // A host still running after 60 seconds is killed with its child processes; the untimed
        // wait that follows also lets the asynchronous readers drain.
        if (!m_process.WaitForExit(60_000)) m_process.Kill(true);
        m_process.WaitForExit();
        return m_process.ExitCode;
    }

    public void Dispose()
    {
        if (!m_process.HasExited) Quit();
        m_process.Dispose();
    }

    private static void Assert(bool condition, string what, HostProcess host)
    {
        if (!condition) throw new XunitException($"Expected {what}. Output:\n{host.Output}");
    }

    /// <summary>What a command printed in a finished run: the lines after its Nth mark.</summary>
    public static List<string> After(string output, string command, int occurrence = 1)
    {
        List<string> lines = output.Split('\n').ToList();
        int index = -1;
        // Each search starts just past the previous match, so occurrence 2 finds the second echo;
        // a miss at any step leaves -1 and the method throws.
        for (int i = 0; i < occurrence; i++) index = lines.IndexOf($"> {command}", index + 1);
        if (index < 0) throw new XunitException($"No \"> {command}\" in:\n{output}");
        // A command's output runs until the next echoed line.
        return lines.Skip(index + 1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("psf-").FullName;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port comes from a listener bound to port 0 and is released before returning.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string GameHostDll
    {
        get
        {
            // Test output sits in bin/<configuration>/<framework>; the same pair is reused for the
            // host's build after walking up to the folder holding ProtectSpawnerFarms.sln.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = output.Name, configuration = output.Parent!.Name;
            DirectoryInfo root = output;
            while (!File.Exists(Path.Combine(root.FullName, "ProtectSpawnerFarms.sln"))) root = root.Parent!;
            return Path.Combine(root.FullName, "examples", "GameHost", "bin", configuration, framework, "GameHost.dll");
        }
    }
}
