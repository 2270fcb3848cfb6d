/*
 * Starts socat to create two linked pseudo-terminals. ChipStandIn runs on one end and a
 * SerialConnector on the other. Every connector event is recorded in a list guarded by that list's
 * own monitor. Tests queue commands through Connector, then block in WaitFor or WaitAll until
 * enough events with the wanted reason have arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ISPCore.Connect;
using ISPCore.Packet;
using Stubs;

/// <summary>
/// A SerialConnector and the chip stand-in joined by a socat pseudo-terminal pair that lives as
/// long as this object. Events are collected so that a test can wait for one.
/// </summary>
public sealed class Link : IDisposable
{
    public readonly SerialConnector Connector = new SerialConnector();
    public readonly ChipStandIn Chip;
    private readonly Process Socat;
    /// <summary>
    /// Each instance uses a fresh folder, so concurrent links never share terminal names.
    /// </summary>
    private readonly string Folder = Path.Combine(Path.GetTempPath(), "isp-link-" + Guid.NewGuid().ToString("N"));
    private readonly List<ConnectorArgs> Events = new List<ConnectorArgs>();

    /// <summary>
    /// The library's end of the pair; with connect false it is left for another program to open.
    /// </summary>
    public string Port => Folder + "/A";

    public Link(Action<ChipStandIn> configure = null, bool connect = true)
    {
        Directory.CreateDirectory(Folder);
        Socat = Process.Start("socat", $"pty,raw,echo=0,link={Folder}/A pty,raw,echo=0,link={Folder}/B");
        // Waits up to 100 × 20 ms = 2 s for socat to create both links before either end is
        // opened.
        for (int i = 0; i < 100 && !(File.Exists(Folder + "/A") && File.Exists(Folder + "/B")); i++)
        {
            Thread.Sleep(20);
        }
        // The chip's printed output is discarded. configure runs before Start, so reply overrides
        // and silenced headers are already in place when it starts.
        Chip = new ChipStandIn(Folder + "/B") { Print = _ => { } };
        configure?.Invoke(Chip);
        Chip.Start();
        // The event list is shared between the connector's callback and the waiting threads.
        // PulseAll wakes every waiter so each can recheck its own condition.
        Connector.Event = e =>
        {
            lock (Events)
            {
                Events.Add(e);
                Monitor.PulseAll(Events);
            }
        };
        if (connect)
        {
            Connector.Connect(Port);
        }
    }

    public void Handshake()
    {
        Connector.SendCommand(Header.SerialHandshake1, null);
        Connector.SendCommand(Header.SerialHandshake2, null);
        Connector.SendReady();
        WaitFor(EventReason.ChipConnected);
    }

    public ConnectorArgs WaitFor(EventReason reason, int timeoutMs = 10000)
    {
        return WaitAll(reason, 1, timeoutMs)[0];
    }

    public List<ConnectorArgs> WaitAll(EventReason reason, int count, int timeoutMs = 10000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        lock (Events)
        {
            while (true)
            {
                // Events are never cleared, so matches from earlier in the same test also count,
                // and every match is returned, not just count of them.
                List<ConnectorArgs> found = Events.Where(e => e.Reason == reason).ToList();
                if (found.Count >= count)
                {
                    return found;
                }
                TimeSpan left = end - DateTime.Now;
                // Monitor.Wait releases the lock while it waits and returns false once the
                // remaining time runs out.
                if (left <= TimeSpan.Zero || !Monitor.Wait(Events, left))
                {
                    // The message lists the reasons that did arrive, to show what happened
                    // instead.
                    throw new TimeoutException("no " + reason + " event; got " + string.Join(", ", Events.Select(e => e.Reason).Distinct()));
                }
            }
        }
    }

    public void Dispose()
    {
        // Disconnects only if still connected. The chip is stopped next and socat last, so the
        // terminals stay up while both ends close.
        if (Connector.IsConnected)
        {
            Connector.Disconnect();
        }
        Chip.Dispose();
        Socat.Kill();
        Socat.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
