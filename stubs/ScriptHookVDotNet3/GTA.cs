// Stand-in for the ScriptHookVDotNet v3 API (namespace GTA) and the GTA V world it reaches, so the mod
// builds and runs without the game. Only the members that the mod and the GameHost call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        /// <summary>
        /// Interval is stored but never read: each RaiseTick raises Tick at once, unlike
        /// ScriptHookVDotNet, which waits this many milliseconds between ticks.
        /// </summary>
        public int Interval { get; set; }

        // The script host's part: a new frame drops what the last one disabled or drew, then Tick runs
        public void RaiseTick()
        {
            Game.FrameCount++;
            Game.DisabledControls.Clear();
            UI.TextElement.Drawn.Clear();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
        public static int FrameCount { get; internal set; }

        // The controls: the value the host holds for each (71 throttle, 72 brake), and those disabled this frame
        public static Dictionary<int, float> ControlValues { get; } = new Dictionary<int, float>();
        public static HashSet<int> DisabledControls { get; } = new HashSet<int>();
    }

    public sealed class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public abstract class Entity
    {
        public bool Exists() => true; // nothing deletes an entity in the stand-in world
        public Vector3 Velocity { get; set; }
    }

    public sealed class Ped : Entity
    {
        public Vehicle CurrentVehicle { get; set; } // the host seats the player; null on foot
        public bool IsInVehicle() => CurrentVehicle != null;
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(VehicleClass classType) { ClassType = classType; }

        public VehicleClass ClassType { get; }
        // A new vehicle is as the automatic gearbox leaves it
        public int HighGear { get; set; } = 6;
        public int CurrentGear { get; set; } = 1;
        public float CurrentRPM { get; set; } = 0.2f;
        public float Speed => Velocity.Length();

        // What the natives set
        public bool HandbrakeOn { get; internal set; }
        public float PowerScale { get; internal set; } = 1.0f;
        internal int BrakeLightsFrame = -1;
        public bool BrakeLightsOn => BrakeLightsFrame == Game.FrameCount;
    }

    public enum VehicleClass
    {
        Sports = 6,
        Motorcycles = 8,
        Cycles = 13,
        Boats = 14,
        Helicopters = 15,
        Planes = 16,
        Trains = 21,
    }

    public sealed class ScriptSettings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Reads an INI file ([Section], Key=Value) relative to the current folder; a missing file gives empty settings
        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings();
            string path = filename.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path)) return settings;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0)
                    settings._values[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!_values.TryGetValue(section + "]" + name, out string value)) return defaultvalue;
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultvalue;
            }
        }
    }
}
