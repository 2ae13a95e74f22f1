using System;
using System.IO;
using CancelJoiningLobby.Example;
using Xunit;

// The engine, the game and the plugin keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CancelJoiningLobby.Tests;

/// <summary>
/// Starts the example's host with its output captured, and quits it when the test ends.
/// </summary>
public abstract class HostSession : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    protected HostSession()
    {
        Console.SetOut(_output);
        Host = new Host();
    }

    protected Host Host { get; }

    /// <summary>
    /// Everything logged since the host started.
    /// </summary>
    protected string Log => _output.ToString();

    protected string Run(params string[] commands)
    {
        string state = "";
        foreach (string command in commands)
        {
            state = Host.Run(command);
        }

        return state;
    }

    /// <summary>
    /// Runs the commands and returns only what they logged.
    /// </summary>
    protected string LogOf(params string[] commands)
    {
        int start = Log.Length;
        Run(commands);
        return Log[start..];
    }

    public void Dispose()
    {
        if (!Host.HasQuit)
        {
            Host.Run("quit");
        }

        Console.SetOut(_console);
        GC.SuppressFinalize(this);
    }
}
