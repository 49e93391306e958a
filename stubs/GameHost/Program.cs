// Stand-in for GTA V and the ScriptHookVDotNet script host: creates the mod as the game does, and for
// each command read from standard input raises the key press or sets the world, runs a frame, and prints
// what the game would show. Commands: enter CLASS [TOP GEAR], exit, throttle X, brake X, speed X, tick N, or a key name.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;

static class Program
{
    static void Main()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory; // where scripts\ManualTransmissionV.ini is
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Ped player = Game.Player.Character;
        Vehicle vehicle = null; // the last one the player sat in, shown after leaving it too
        var script = new ManualTransmissionV.ManualTransmissionV();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string argument = words.Length > 1 ? words[1] : "";
            int frames = 1;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "enter":
                        if (!Enum.TryParse(argument, true, out VehicleClass classType)) throw new FormatException("no vehicle class: " + argument);
                        vehicle = new Vehicle(classType);
                        if (words.Length > 2) vehicle.HighGear = int.Parse(words[2]); // the model's stock gear count
                        player.CurrentVehicle = vehicle;
                        break;
                    case "exit": player.CurrentVehicle = null; break;
                    case "throttle": Game.ControlValues[71] = float.Parse(argument); break;
                    case "brake": Game.ControlValues[72] = float.Parse(argument); break;
                    case "speed":
                        if (vehicle == null) throw new FormatException("no vehicle yet");
                        vehicle.Velocity = new Vector3(0, float.Parse(argument), 0);
                        break;
                    case "tick": frames = int.Parse(argument); break;
                    default:
                        if (!Enum.TryParse(words[0], true, out Keys key)) throw new FormatException("neither a command nor a key name: " + words[0]);
                        script.RaiseKeyDown(key);
                        break;
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
                continue;
            }

            for (int i = 0; i < frames; i++)
            {
                script.RaiseTick();
                Console.WriteLine(Frame(player, vehicle));
                Notification.Tickers.Clear();
            }
        }
    }

    static string Frame(Ped player, Vehicle vehicle)
    {
        var parts = Notification.Tickers.Select(ticker => "ticker: " + ticker).ToList();
        if (TextElement.Drawn.Count > 0) parts.Add("hud: " + string.Join(" ", TextElement.Drawn.Select(text => text.Caption.Trim())));
        if (!player.IsInVehicle()) parts.Add("on foot");
        if (vehicle != null)
            parts.Add($"{vehicle.ClassType} HighGear {vehicle.HighGear} CurrentGear {vehicle.CurrentGear} RPM {vehicle.CurrentRPM:0.00} " +
                $"power {vehicle.PowerScale:0.00} handbrake {(vehicle.HandbrakeOn ? "on" : "off")} brake lights {(vehicle.BrakeLightsOn ? "on" : "off")} speed {vehicle.Speed:0.00}");
        if (Game.DisabledControls.Count > 0) parts.Add("disabled controls " + string.Join(",", Game.DisabledControls));
        return string.Join(" | ", parts);
    }
}
