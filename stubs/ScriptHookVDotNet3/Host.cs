// Stand-in for the host part of GTA V with ScriptHookVDotNet: run from a game folder, it loads every GTA.Script
// class from scripts/*.dll, runs frames on one thread (a Tick each frame) and, between frames, applies the
// commands typed on standard input, one a line. Tests drive the same class frame by frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHookVDotNet3
{
    public static class Host
    {
        public static readonly List<Script> Scripts = new List<Script>();
        public static readonly List<string> Tickers = new List<string>();
        public static readonly HashSet<string> AnimDicts = new HashSet<string>();
        // What the last frame drew and called, and whether it disabled the controls.
        public static List<string> Texts = new List<string>(), Rects = new List<string>(), Natives = new List<string>();
        public static bool ControlsDisabled;
        // The typed lines not read yet: commands, and the on-screen keyboard's answers.
        public static BlockingCollection<string> Lines = new BlockingCollection<string>();
        private static DateTime readAt = DateTime.MinValue;

        // A new world: one player ped, nothing drawn, no script loaded.
        public static void Reset()
        {
            Scripts.Clear();
            lock (Tickers) Tickers.Clear();
            AnimDicts.Clear();
            Texts = new List<string>(); Rects = new List<string>(); Natives = new List<string>();
            Lines = new BlockingCollection<string>();
            Game.Player = new Player();
            Game.IsPaused = false;
        }

        public static void Load(IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                Scripts.Add((Script)Activator.CreateInstance(type));
        }

        public static void Frame()
        {
            Texts = new List<string>(); Rects = new List<string>(); Natives = new List<string>();
            ControlsDisabled = false;
            foreach (var script in Scripts) script.RaiseTick();
        }

        public static void Key(Keys key)
        {
            var e = new KeyEventArgs(key);
            foreach (var script in Scripts) script.RaiseKeyUp(e);
        }

        public static void Abort()
        {
            foreach (var script in Scripts) script.RaiseAborted();
        }

        internal static void Ticker(string message)
        {
            lock (Tickers) Tickers.Add(message);
            Console.WriteLine("[ticker] " + message);
        }

        internal static string NextLine() => Lines.TryTake(out string line, Timeout.Infinite) ? line : null;

        // Applies one typed command to the world; false for quit.
        public static bool Apply(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Func<int, float> number = i => float.Parse(w[i], CultureInfo.InvariantCulture);
            Ped ped = Game.Player.Character;
            switch (w.Length > 0 ? w[0] : "")
            {
                case "key": Key((Keys)Enum.Parse(typeof(Keys), w[1], true) | (w.Length > 2 && w[2] == "shift" ? Keys.Shift : Keys.None)); break;
                case "pos": ped.Position = new Vector3(number(1), number(2), number(3)); break;
                case "velocity": ped.Velocity = new Vector3(number(1), number(2), number(3)); break;
                case "health": ped.Health = int.Parse(w[1]); break;
                case "vehicle": ped.CurrentVehicle = w[1] == "on" ? new Vehicle() : null; break;
                case "pause": Game.IsPaused = w[1] == "on"; break;
                case "wait": readAt = DateTime.UtcNow.AddSeconds(number(1)); break;
                case "screen":
                    foreach (string text in Texts) Console.WriteLine("[text] " + text.Replace("\n", " | "));
                    foreach (string rect in Rects) Console.WriteLine("[rect] " + rect);
                    Console.WriteLine($"[player] pos {ped.Position} health {ped.Health} vehicle {(ped.IsInVehicle() ? "on" : "off")} invincible {ped.IsInvincible} " +
                        $"wanted {Game.Player.WantedLevel} anim {ped.Animation ?? "-"} paused {Game.IsPaused} controls {(ControlsDisabled ? "off" : "on")}");
                    break;
                case "quit": return false;
                default: Console.WriteLine("? " + line); break;
            }
            return true;
        }

        public static int Main()
        {
            Load(Directory.GetFiles("scripts", "*.dll").Select(Assembly.LoadFrom));
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) Lines.Add(line);
                Lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // One command at most between two frames, so each command is seen by the next frame.
            while (true)
            {
                if (DateTime.UtcNow >= readAt && Lines.TryTake(out string command))
                {
                    try { if (!Apply(command)) break; }
                    catch (Exception ex) { Console.WriteLine("? " + command + ": " + ex.Message); }
                }
                else if (Lines.IsCompleted) break;
                Frame();
                Thread.Sleep(16);
            }
            Abort();
            return 0;
        }
    }
}
