// Stand-in for ScriptHookVDotNet v3's GTA.Native: the natives that the mod calls, carried out on the
// stand-in world. The hashes are the game's own, as they are compiled into the mod.
using System;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        SET_VEHICLE_HANDBRAKE = 0x684785568EF26A22,
        GET_CONTROL_NORMAL = 0xEC3C9B8D5327B563,
        DISABLE_CONTROL_ACTION = 0xFE99B66D079CF6BC,
        SET_VEHICLE_BRAKE_LIGHTS = 0x92B35082E0B42F66,
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
    }

    public static class Function
    {
        // The engine power scale of a vehicle (the mod's SetVehicleCheatPowerIncrease)
        const Hash SetVehicleCheatPowerIncrease = (Hash)0xB59E4BD37AE292DB;

        public static void Call(Hash hash, params InputArgument[] arguments) => Call<object>(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object Argument(int index) => arguments[index].Value;
            switch (hash)
            {
                case Hash.SET_VEHICLE_HANDBRAKE:
                    ((Vehicle)Argument(0)).HandbrakeOn = (bool)Argument(1);
                    break;
                case Hash.GET_CONTROL_NORMAL:
                    // The control group argument is ignored, and a control the host never set
                    // reads 0.
                    Game.ControlValues.TryGetValue((int)Argument(1), out float value);
                    return (T)(object)value;
                case Hash.DISABLE_CONTROL_ACTION:
                    Game.DisabledControls.Add((int)Argument(1));
                    break;
                case Hash.SET_VEHICLE_BRAKE_LIGHTS:
                    ((Vehicle)Argument(0)).BrakeLightsFrame = (bool)Argument(1) ? Game.FrameCount : -1;
                    break;
                case SetVehicleCheatPowerIncrease:
                    ((Vehicle)Argument(0)).PowerScale = (float)Argument(1);
                    break;
                default:
                    throw new NotSupportedException($"native 0x{(ulong)hash:X16} is not in the stand-in");
            }
            return default(T);
        }
    }
}
