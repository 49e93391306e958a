using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the mod as the GameHost does: frames and key presses raised on it, the player seated in the stand-in world
public class ManualTransmissionVTests
{
    ManualTransmissionV.ManualTransmissionV _mod;

    // Starts the mod in a folder of its own, with this settings file (none when null)
    ManualTransmissionV.ManualTransmissionV Start(string ini = null)
    {
        // Game and Notification are static, so the seat, control values and tickers of the last
        // test are cleared here; RaiseTick clears disabled controls and drawn text itself.
        Game.Player.Character.CurrentVehicle = null;
        Game.ControlValues.Clear();
        Notification.Tickers.Clear();
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(folder, "scripts"));
        if (ini != null) File.WriteAllText(Path.Combine(folder, "scripts", "ManualTransmissionV.ini"), ini);
        // The folder is current only while the constructor runs, so these tests rely on the
        // settings being read there.
        string previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try { return _mod = new ManualTransmissionV.ManualTransmissionV(); }
        finally { Environment.CurrentDirectory = previous; }
    }

    /// <summary>
    /// F5 is the default toggle, so the vehicle is entered with manual already on.
    /// </summary>
    Vehicle StartInManual(VehicleClass classType, string ini = null, int stockHighGear = 6)
    {
        Start(ini);
        Press(Keys.F5);
        return Enter(classType, stockHighGear);
    }

    /// <summary>
    /// HighGear starts as the model's stock gear count; one frame lets the mod see the seat.
    /// </summary>
    Vehicle Enter(VehicleClass classType, int stockHighGear = 6)
    {
        var vehicle = new Vehicle(classType) { HighGear = stockHighGear };
        Game.Player.Character.CurrentVehicle = vehicle;
        _mod.RaiseTick();
        return vehicle;
    }

    /// <summary>
    /// Each press gets its own frame; tests call RaiseKeyDown bare to send several presses within
    /// one frame.
    /// </summary>
    void Press(Keys key, int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            _mod.RaiseKeyDown(key);
            _mod.RaiseTick();
        }
    }

    void Frames(int count)
    {
        for (int i = 0; i < count; i++) _mod.RaiseTick();
    }

    /// <summary>
    /// Joins the caption pieces, so MANUAL, "[ ", 2 and " ]" read MANUAL[ 2 ].
    /// </summary>
    static string Hud() => string.Concat(TextElement.Drawn.Select(text => text.Caption));

    [Fact]
    public void SettingsFileSetsKeysHudAndGearLimit()
    {
        Start("[Controls]\nToggleManual=F6\nGearUp=PageUp\nGearDown=PageDown\n[HUD]\nPosX=0.5\nPosY=0.25\nScale=0.9\n[Transmission]\nMaxCarGear=3\n");
        Vehicle car = Enter(VehicleClass.Sports);
        Press(Keys.F5);
        // Once the file names F6, F5 no longer toggles and no ticker is posted.
        Assert.Empty(Notification.Tickers);
        Press(Keys.F6);
        // MaxCarGear=3 caps five up-shifts from neutral: 1, 2, 3, 3, 3.
        Press(Keys.PageUp, 5);
        Assert.Equal(3, car.HighGear);
        Press(Keys.PageDown);
        Assert.Equal("MANUAL[ 2 ]", Hud());
        TextElement manual = TextElement.Drawn[0];
        // Expected 0.505 × 1280 = 646.4 across, 0.253 × 720 = 182.16 down, scale 0.9 × 0.75 =
        // 0.675.
        Assert.Equal(0.505f * 1280, manual.Position.X, 3);
        Assert.Equal(0.253f * 720, manual.Position.Y, 3);
        Assert.Equal(0.9f * 0.75f, manual.Scale, 5);
    }

    /// <summary>
    /// Out-of-range limits are pulled in: a car's 0 becomes 1 and 9 becomes 7, a bike's 1 becomes
    /// 2.
    /// </summary>
    [Theory]
    [InlineData("MaxCarGear=0\nMaxBikeGear=9", 1, 7)]
    [InlineData("MaxCarGear=9\nMaxBikeGear=1", 7, 2)]
    public void GearLimitsAreClamped(string transmission, int topCarGear, int topBikeGear)
    {
        StartInManual(VehicleClass.Sports, "[Transmission]\n" + transmission);
        // XButton2 is the default up-shift key; nine presses pass any limit.
        Press(Keys.XButton2, 9);
        Assert.Equal($"MANUAL[ {topCarGear} ]", Hud());
        Enter(VehicleClass.Motorcycles);
        Press(Keys.XButton2, 9);
        Assert.Equal($"MANUAL[ {topBikeGear} ]", Hud());
    }

    [Fact]
    public void BadKeyNameOrMissingFileGivesDefaults()
    {
        // NoSuchKey is no key name, so F5 stays the toggle; Enabled=false leaves the HUD blank.
        Start("[Controls]\nToggleManual=NoSuchKey\n[HUD]\nEnabled=false\n");
        Press(Keys.F5);
        Assert.Equal(new[] { "Manual Transmission Enabled" }, Notification.Tickers);
        Enter(VehicleClass.Sports);
        Assert.Empty(TextElement.Drawn);

        // With no file, up-shifts stop at 6 and the HUD sits at 0.165 × 1280 = 211.2 across.
        Vehicle car = StartInManual(VehicleClass.Sports);
        Press(Keys.XButton2, 9);
        Assert.Equal(6, car.HighGear);
        Assert.Equal(0.165f * 1280, TextElement.Drawn[0].Position.X, 3);
    }

    [Fact]
    public void ToggleHandsTheCarBackToTheAutomaticGearbox()
    {
        Start();
        Vehicle car = Enter(VehicleClass.Sports, 5);
        // Manual holds HighGear at the chosen gear; the second F5 restores the stock 5, full
        // power, the handbrake and a blank HUD.
        Press(Keys.F5);
        Press(Keys.XButton2, 2);
        Assert.Equal(2, car.HighGear);
        Press(Keys.F5);
        Assert.Equal(new[] { "Manual Transmission Enabled", "Manual Transmission Disabled" }, Notification.Tickers);
        Assert.Equal(5, car.HighGear);
        Assert.Equal(1.0f, car.PowerScale);
        Assert.False(car.HandbrakeOn);
        Assert.Empty(TextElement.Drawn);
    }

    [Fact]
    public void CarShiftsFromReverseToTopGearAndNoFurther()
    {
        Vehicle car = StartInManual(VehicleClass.Sports);
        // Six up-shifts reach 6, two more in one frame go nowhere, and one down-shift gives 5;
        // five more go 4, 3, 2, 1, N.
        Press(Keys.XButton2, 6);
        _mod.RaiseKeyDown(Keys.XButton2);
        _mod.RaiseKeyDown(Keys.XButton2);
        Press(Keys.XButton1);
        Assert.Equal(5, car.HighGear);
        Press(Keys.XButton1, 5);
        Assert.Equal("MANUAL[ N ]", Hud());
        // R sets HighGear 0; a further down-shift stays in R, as one up-shift returns to N.
        Press(Keys.XButton1);
        Assert.Equal("MANUAL[ R ]", Hud());
        Assert.Equal(0, car.HighGear);
        _mod.RaiseKeyDown(Keys.XButton1);
        Press(Keys.XButton2);
        Assert.Equal("MANUAL[ N ]", Hud());
    }

    [Fact]
    public void MotorcycleShiftsOneDownFromNeutralAndUpToTopGear()
    {
        Vehicle bike = StartInManual(VehicleClass.Motorcycles);
        // From N the first down-shift gives 1 and the second stays there.
        Press(Keys.XButton1, 2);
        Assert.Equal("MANUAL[ 1 ]", Hud());
        // The bike order is 1, N, 2: up from 1 is neutral.
        Press(Keys.XButton2);
        Assert.Equal("MANUAL[ N ]", Hud());
        Press(Keys.XButton2);
        Assert.Equal(2, bike.HighGear);
        // Four more reach top gear 6, extra presses in one frame are ignored, and four downs from
        // 5 go 4, 3, 2, N.
        Press(Keys.XButton2, 4);
        _mod.RaiseKeyDown(Keys.XButton2);
        _mod.RaiseKeyDown(Keys.XButton2);
        Press(Keys.XButton1);
        Assert.Equal(5, bike.HighGear);
        Press(Keys.XButton1, 4);
        Assert.Equal("MANUAL[ N ]", Hud());
    }

    [Fact]
    public void FirstGearLocksTheGearboxAndLaunchesAsTheClutchEngages()
    {
        Vehicle car = StartInManual(VehicleClass.Sports);
        // Full throttle into first: power starts at 1.4 × 0.08 = 0.112 and reaches 1.4 within
        // thirteen more frames.
        Game.ControlValues[71] = 1.0f;
        Press(Keys.XButton2);
        Assert.Equal(1, car.HighGear);
        Assert.Equal(1, car.CurrentGear);
        Assert.Equal(1.4f * 0.08f, car.PowerScale, 4);
        float rpm = car.CurrentRPM;
        Frames(1);
        Assert.True(car.CurrentRPM > rpm);
        Frames(12);
        Assert.Equal(1.4f, car.PowerScale, 4);
    }

    [Fact]
    public void NeutralCutsPowerAndReverseBlocksThrottle()
    {
        Vehicle car = StartInManual(VehicleClass.Sports);
        // Thirty frames of full throttle in neutral give no power, HighGear 1 and RPM near 0.98.
        Game.ControlValues[71] = 1.0f;
        Frames(30);
        Assert.Equal(0.0f, car.PowerScale);
        Assert.Equal(1, car.HighGear);
        Assert.Equal(0.98f, car.CurrentRPM, 2);
        Assert.Empty(Game.DisabledControls);
        // In R power returns to 1, CurrentGear reads 0 and throttle 71 is disabled.
        Press(Keys.XButton1);
        Assert.Equal(1.0f, car.PowerScale);
        Assert.Equal(0, car.CurrentGear);
        Assert.Equal(new[] { 71 }, Game.DisabledControls);
    }

    [Fact]
    public void HigherGearsSlipByTheirSpeedAndCutPowerWhenOverRevved()
    {
        Vehicle car = StartInManual(VehicleClass.Sports);
        // Second gear at rest slips to 0.15 power; speed 7.5 gives 0.5, 20 gives 1.0, and 29
        // over-revs to 0.1.
        Press(Keys.XButton2, 2);
        Frames(13);
        Assert.Equal(0.15f, car.PowerScale, 4);
        car.Velocity = new Vector3(0, 7.5f, 0);
        Frames(1);
        Assert.Equal(0.5f, car.PowerScale, 4);
        car.Velocity = new Vector3(0, 20, 0);
        Frames(1);
        Assert.Equal(1.0f, car.PowerScale, 4);
        car.Velocity = new Vector3(0, 29, 0);
        Frames(1);
        Assert.Equal(0.1f, car.PowerScale, 4);
        car.Velocity = new Vector3(0, 90, 0);
        Press(Keys.XButton2, 4);
        Frames(13);
        Assert.Equal(1.0f, car.PowerScale, 4);
    }

    [Fact]
    public void BrakingNearStandstillSlowsTheCarAndLightsTheBrakeLights()
    {
        Vehicle car = StartInManual(VehicleClass.Sports);
        Press(Keys.XButton2);
        // Brake 0.5 at speed 0.5 scales speed by 0.94 to 0.47, lights the brake lights and
        // disables control 72.
        Game.ControlValues[72] = 0.5f;
        car.Velocity = new Vector3(0, 0.5f, 0);
        Frames(1);
        Assert.Equal(0.5f * 0.94f, car.Speed, 4);
        Assert.True(car.BrakeLightsOn);
        Assert.Equal(new[] { 72 }, Game.DisabledControls);
        // At speed 1 the speed stays put and the lights, lit only in their frame, go off.
        car.Velocity = new Vector3(0, 1, 0);
        Frames(1);
        Assert.Equal(1.0f, car.Speed);
        Assert.False(car.BrakeLightsOn);
    }

    [Fact]
    public void NewVehicleStartsInNeutralAndTheOneLeftIsReleased()
    {
        Vehicle first = StartInManual(VehicleClass.Sports, stockHighGear: 5);
        Press(Keys.XButton2, 3);
        // A second car releases the first to its stock 5 and full power, and starts in N.
        Vehicle second = Enter(VehicleClass.Sports, 4);
        Assert.Equal(5, first.HighGear);
        Assert.Equal(1.0f, first.PowerScale);
        Assert.Equal("MANUAL[ N ]", Hud());
        Press(Keys.XButton2, 2);
        // Leaving on foot releases the second car to its stock 4.
        Game.Player.Character.CurrentVehicle = null;
        Frames(1);
        Assert.Equal(4, second.HighGear);
        Assert.Equal(1.0f, second.PowerScale);
        Assert.Empty(TextElement.Drawn);
    }

    [Fact]
    public void OtherVehicleClassesAreLeftAlone()
    {
        Start();
        Press(Keys.F5);
        // Manual is on, yet these classes keep gears, power and a blank HUD.
        foreach (var classType in new[] { VehicleClass.Boats, VehicleClass.Cycles, VehicleClass.Helicopters, VehicleClass.Planes, VehicleClass.Trains })
        {
            Vehicle vehicle = Enter(classType);
            Press(Keys.XButton2);
            Assert.Equal(6, vehicle.HighGear);
            Assert.Equal(1.0f, vehicle.PowerScale);
            Assert.Empty(TextElement.Drawn);
        }
    }

    [Fact]
    public void HudShowsManualAndTheGear()
    {
        StartInManual(VehicleClass.Sports);
        Press(Keys.XButton2, 4);
        // MANUAL and the bracket share 211.2 across; the Y is 0.842 × 720 = 606.24 and the gear
        // scale 0.45 × 1.2 = 0.54.
        Assert.Equal(new[] { "MANUAL", "[ ", "4", " ]" }, TextElement.Drawn.Select(text => text.Caption));
        Assert.Equal(new[] { 211.2, 211.2, 229.2, 245.2 }, TextElement.Drawn.Select(text => Math.Round(text.Position.X, 1)));
        Assert.Equal(0.842f * 720, TextElement.Drawn[1].Position.Y, 3);
        Assert.Equal(0.45f * 1.2f, TextElement.Drawn[2].Scale, 5);
    }
}
