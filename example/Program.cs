/*
 * Runs the example game host at about 60 frames per second while a background thread moves stdin
 * lines into a thread-safe queue. Between frames, the main loop drains that queue into GameHost
 * calls. The editor is opened and the plugin is loaded before the reader starts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using PummelPartyMcp.Example;

// The example host: dotnet run --project example -- DATA_DIR
// Stdin lines: close-editor, open-editor, publish, quit (or end of input).
string dataDir = args.Length > 0 ? args[0] : "data";
var commands = new ConcurrentQueue<string>();
var reader = new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Enqueue(line.Trim());
    }
    // End of input becomes a quit, so the frame loop stops when stdin closes.
    commands.Enqueue("quit");
}) { IsBackground = true };

using (var host = new GameHost(dataDir))
{
    Console.WriteLine("Game " + GameHost.GameVersion + ", data in " + host.DataDir);
    host.OpenEditor();
    host.LoadPlugin();
    reader.Start();
    var clock = Stopwatch.StartNew();
    long frame = 0;
    bool running = true;
    while (running)
    {
        while (commands.TryDequeue(out string command))
        {
            switch (command)
            {
                case "quit": running = false; break;
                case "close-editor": host.CloseEditor(); Console.WriteLine("Mod Editor closed"); break;
                case "open-editor": host.OpenEditor(); Console.WriteLine("Mod Editor opened"); break;
                case "publish": Console.WriteLine(host.Publish() ? "publish: ran" : "publish: refused"); break;
                case "": break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }
        host.Frame();
        frame++;
        // Frames are paced against an absolute schedule, so a slow frame shortens the next wait.
        // Frame 60 targets 1000 ms, and if 1020 ms have already passed, no sleep happens.
        long wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
        if (wait > 0)
        {
            Thread.Sleep((int)wait);
        }
    }
}
