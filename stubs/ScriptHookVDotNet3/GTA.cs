// Stand-in for GTA V with ScriptHookVDotNet: only the members that DeathTracker calls, written from those
// calls, over a tiny world of one player ped that the host (Host.cs) sets and the script reads and writes.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using GTA.Math;
using ScriptHookVDotNet3;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;
        public int Interval { get; set; }

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    public enum WindowTitle { CELL_EMAIL_BOD }

    public static class Game
    {
        public static Player Player { get; internal set; } = new Player();
        public static bool IsPaused { get; set; }

        public static void DisableAllControlsThisFrame() => Host.ControlsDisabled = true;

        // The on-screen keyboard answers with the next typed line, or null once the input has ended.
        public static string GetUserInput(WindowTitle title, string defaultText, int maxLength) => Host.NextLine();
    }

    public sealed class Player
    {
        public Ped Character { get; } = new Ped();
        public int WantedLevel { get; set; }
    }

    public sealed class Vehicle { }

    public sealed class Ped
    {
        public Ped() { Task = new TaskInvoker(this); }

        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public int Health { get; set; } = 200;
        public int MaxHealth { get; set; } = 200;
        public bool IsDead => Health <= 0;
        public bool IsInvincible { get; set; }
        public int Handle => 1;
        public Vehicle CurrentVehicle { get; set; }
        public TaskInvoker Task { get; }
        // The animation that TASK_PLAY_ANIM started, as "dict/anim", until the tasks are cleared.
        public string Animation { get; set; }

        public bool Exists() => true;
        public bool IsInVehicle() => CurrentVehicle != null;
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;

        internal TaskInvoker(Ped ped) { this.ped = ped; }

        public void ClearAll() => ped.Animation = null;
        public void ClearAllImmediately() => ped.Animation = null;
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3();

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public float DistanceTo(Vector3 other) => new Vector3(X - other.X, Y - other.Y, Z - other.Z).Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1:0.##} {2:0.##}", X, Y, Z);
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        CLEAR_PLAYER_WANTED_LEVEL, DISABLE_ALL_CONTROL_ACTIONS, DRAW_RECT, HAS_ANIM_DICT_LOADED, IS_ENTITY_PLAYING_ANIM,
        REQUEST_ANIM_DICT, REQUEST_COLLISION_AT_COORD, SET_ENTITY_HEADING, SET_IGNORE_LOW_PRIORITY_SHOCKING_EVENTS,
        SET_POLICE_IGNORE_PLAYER, STOP_ALARM, TASK_LEAVE_VEHICLE, TASK_PLAY_ANIM
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] args) => Call<object>(hash, args);

        // Every call is recorded for the frame; the natives whose effect the script reads back act on the world.
        public static T Call<T>(Hash hash, params object[] args)
        {
            string text = string.Join(" ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture)));
            if (hash == Hash.DRAW_RECT) { Host.Rects.Add(text); return default(T); }
            Host.Natives.Add(hash + " " + text);
            object result = null;
            switch (hash)
            {
                case Hash.REQUEST_ANIM_DICT: Host.AnimDicts.Add((string)args[0]); break;
                case Hash.HAS_ANIM_DICT_LOADED: result = Host.AnimDicts.Contains((string)args[0]); break;
                case Hash.TASK_PLAY_ANIM: ((Ped)args[0]).Animation = args[1] + "/" + args[2]; break;
                case Hash.IS_ENTITY_PLAYING_ANIM: result = ((Ped)args[0]).Animation == args[1] + "/" + args[2]; break;
                case Hash.TASK_LEAVE_VEHICLE: ((Ped)args[0]).CurrentVehicle = null; break;
                case Hash.DISABLE_ALL_CONTROL_ACTIONS: Host.ControlsDisabled = true; break;
                case Hash.CLEAR_PLAYER_WANTED_LEVEL: ((Player)args[0]).WantedLevel = 0; break;
            }
            return result == null ? default(T) : (T)result;
        }
    }
}

namespace GTA.UI
{
    public enum Font { ChaletComprimeCologne, Pricedown }

    public enum Alignment { Center, Left, Right }

    public static class Notification
    {
        public static void PostTicker(string message, bool isImportant, bool cacheMessage) => Host.Ticker(message);
    }

    public sealed class TextElement
    {
        private readonly string text;

        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment)
        {
            // A drawn text is recorded as its scale and caption, so a reader can tell large from small.
            text = scale.ToString("0.##", CultureInfo.InvariantCulture) + " " + caption;
        }

        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment, bool shadow, bool outline)
            : this(caption, position, scale, color, font, alignment) { }

        public void Draw() => Host.Texts.Add(text);
    }
}
