using System;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace ManualTransmissionV
{
    public class ManualTransmissionV : Script
    {
        // Native that scales the engine power of a vehicle
        private const Hash SetVehicleCheatPowerIncrease = (Hash)0xB59E4BD37AE292DB;

        // Controls mapping
        private Keys _toggleManualKey;
        private Keys _gearUpKey;
        private Keys _gearDownKey;

        // HUD Config
        private bool _hudEnabled;
        private float _hudPosX;
        private float _hudPosY;
        private float _hudScale;

        // Transmission Config
        private int _maxCarGear;
        private int _maxBikeGear;

        // Internal transmission state
        private bool _manualModeEnabled = false;
        private int _currentGear = 0; // For cars: -1 = Reverse, 0 = Neutral, 1..N = Forward; For bikes: 0 = Neutral, 1 = below Neutral, 2..N = up from Neutral
        private float _clutchEngagement = 1.0f; // 0.0f → 1.0f
        private float _targetRPM = 0.2f;
        private Vehicle _lastVehicle = null;
        private Vehicle _currentVehicle = null;
        private bool _isMotorcycle = false;
        private int _stockHighGear = 6; // Highest gear of the current vehicle before the gearbox is locked

        public ManualTransmissionV()
        {
            LoadConfig();
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Interval = 0; // Run continuous tick loop at maximum frame rate for crisp physics and HUD
        }

        private void LoadConfig()
        {
            ScriptSettings settings = ScriptSettings.Load("scripts\\ManualTransmissionV.ini");
            _toggleManualKey = ParseKey(settings.GetValue<string>("Controls", "ToggleManual", "F5"), Keys.F5);
            _gearUpKey = ParseKey(settings.GetValue<string>("Controls", "GearUp", "XButton2"), Keys.XButton2);
            _gearDownKey = ParseKey(settings.GetValue<string>("Controls", "GearDown", "XButton1"), Keys.XButton1);

            _hudEnabled = settings.GetValue<bool>("HUD", "Enabled", true);
            _hudPosX = settings.GetValue<float>("HUD", "PosX", 0.16f);
            _hudPosY = settings.GetValue<float>("HUD", "PosY", 0.82f);
            _hudScale = settings.GetValue<float>("HUD", "Scale", 0.45f);

            _maxCarGear = settings.GetValue<int>("Transmission", "MaxCarGear", 6);
            _maxBikeGear = settings.GetValue<int>("Transmission", "MaxBikeGear", 6);

            // Bikes need at least 2 because gear 1 sits below neutral and 2 is the first gear
            // above it.
            if (_maxCarGear < 1) _maxCarGear = 1;
            if (_maxCarGear > 7) _maxCarGear = 7;
            if (_maxBikeGear < 2) _maxBikeGear = 2;
            if (_maxBikeGear > 7) _maxBikeGear = 7;
        }

        private Keys ParseKey(string keyName, Keys fallback)
        {
            // A blank name or one Enum.Parse rejects falls back to the default key. Parsing
            // ignores case, and a numeric string parses as a key code.
            if (string.IsNullOrWhiteSpace(keyName)) return fallback;
            try
            {
                return (Keys)Enum.Parse(typeof(Keys), keyName.Trim(), true);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The toggle key is checked first, so a shift key bound to the same key only ever toggles.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == _toggleManualKey)
            {
                ToggleManualMode();
            }
            else if (_manualModeEnabled && _currentVehicle != null && _currentVehicle.Exists())
            {
                // Allow shifting gears only when actively driving
                if (e.KeyCode == _gearUpKey)
                {
                    ShiftUp();
                }
                else if (e.KeyCode == _gearDownKey)
                {
                    ShiftDown();
                }
            }
        }

        private void ToggleManualMode()
        {
            _manualModeEnabled = !_manualModeEnabled;
            if (_manualModeEnabled)
            {
                _currentGear = 0; // Start in neutral by default
                _clutchEngagement = 1.0f; // Reset clutch engagement when entering manual
                GTA.UI.Notification.PostTicker("Manual Transmission Enabled", false, false);
            }
            else
            {
                GTA.UI.Notification.PostTicker("Manual Transmission Disabled", false, false);
                // Return vehicle to full automatic control
                if (_currentVehicle != null && _currentVehicle.Exists())
                {
                    ReleaseVehicleLock(_currentVehicle);
                }
            }
        }

        private void ShiftUp()
        {
            // Engine power drops to zero on every shift, even one that hits a limit and leaves the
            // gear unchanged, then ramps back through _clutchEngagement.
            _clutchEngagement = 0.0f; // Hold clutch down for gear shifting
            if (_isMotorcycle)
            {
                // The bike sequence is 1 ↔ N ↔ 2 … max. Shifting up from 1 lands in neutral, not
                // 2.
                if (_currentGear == 1) // 1 -> N
                {
                    _currentGear = 0;
                }
                else if (_currentGear == 0) // N -> 2
                {
                    _currentGear = 2;
                }
                else if (_currentGear < _maxBikeGear) // 2 -> 3 -> ... -> max
                {
                    _currentGear += 1;
                }
            }
            else
            {
                if (_currentGear < _maxCarGear)
                {
                    _currentGear += 1;
                }
            }
        }

        private void ShiftDown()
        {
            _clutchEngagement = 0.0f; // Hold clutch down for gear shifting
            if (_isMotorcycle)
            {
                if (_currentGear == 2) // 2 -> N
                {
                    _currentGear = 0;
                }
                else if (_currentGear == 0) // N -> 1
                {
                    _currentGear = 1;
                }
                else if (_currentGear > 2) // max -> ... -> 2
                {
                    _currentGear -= 1;
                }
            }
            else
            {
                // Cars step 1 → N → R with no speed check, so reverse can be selected while moving
                // forward.
                if (_currentGear > -1)
                {
                    _currentGear -= 1;
                }
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsInVehicle())
            {
                // _currentVehicle is cleared here, so the release runs once on exit and then sees
                // null on later ticks.
                ReleaseVehicleLock(_currentVehicle);
                _currentVehicle = null;
                _lastVehicle = null;
                return;
            }

            Vehicle currentVeh = playerPed.CurrentVehicle;
            if (currentVeh == null || !currentVeh.Exists())
            {
                ReleaseVehicleLock(_currentVehicle);
                _currentVehicle = null;
                _lastVehicle = null;
                return;
            }

            _currentVehicle = currentVeh;

            // Detect vehicle entering or switching vehicles
            if (_lastVehicle == null || _lastVehicle != currentVeh)
            {
                // The old vehicle must be released before OnVehicleChanged overwrites
                // _stockHighGear. Otherwise it would get the new vehicle's gear count.
                if (_lastVehicle != null && _lastVehicle.Exists())
                {
                    ReleaseVehicleLock(_lastVehicle);
                }
                OnVehicleChanged(currentVeh);
                _lastVehicle = currentVeh;
            }

            bool isCarOrMotorcycle = currentVeh.ClassType == VehicleClass.Motorcycles || IsCarLike(currentVeh);
            // Without manual mode nothing is locked this tick. The lock from earlier ticks is
            // released only by ToggleManualMode or by leaving the vehicle.
            if (!_manualModeEnabled || !isCarOrMotorcycle)
            {
                DrawHud(false);
                return;
            }

            ApplyManualGear(currentVeh);
            DrawHud(true);
        }

        private void OnVehicleChanged(Vehicle vehicle)
        {
            _isMotorcycle = vehicle.ClassType == VehicleClass.Motorcycles;
            // Read on entry, before ApplyManualGear first locks HighGear on this vehicle.
            _stockHighGear = vehicle.HighGear;
            _currentGear = 0;
            // Every vehicle entry starts in neutral with the clutch fully engaged, whatever gear
            // was selected before.
            _clutchEngagement = 1.0f;
        }

        private void ReleaseVehicleLock(Vehicle vehicle)
        {
            if (vehicle != null && vehicle.Exists())
            {
                // Release the handbrake
                Function.Call(Hash.SET_VEHICLE_HANDBRAKE, vehicle, false);

                // Set highest gear back to the vehicle's stock value
                vehicle.HighGear = _stockHighGear;

                // Restore full engine power
                Function.Call(SetVehicleCheatPowerIncrease, vehicle, 1.0f);
            }
        }

        private bool IsCarLike(Vehicle vehicle)
        {
            switch (vehicle.ClassType)
            {
                case VehicleClass.Motorcycles:
                    return false; // Handled by bike-specific branch
                case VehicleClass.Cycles:
                case VehicleClass.Boats:
                case VehicleClass.Helicopters:
                case VehicleClass.Planes:
                case VehicleClass.Trains:
                    return false;
                default:
                    return true;
            }
        }

        private void ApplyManualGear(Vehicle vehicle)
        {
            // This clamps before the gear mapping so an out-of-range value never reaches HighGear.
            int minGear = _isMotorcycle ? 0 : -1;
            int maxGear = _isMotorcycle ? _maxBikeGear : _maxCarGear;

            if (_currentGear < minGear) _currentGear = minGear;
            if (_currentGear > maxGear) _currentGear = maxGear;

            bool isNeutral = (_currentGear == 0);
            bool isReverse = !_isMotorcycle && (_currentGear == -1);

            // 1. Smooth clutch engagement
            if (_clutchEngagement < 1.0f)
            {
                // This ramps 0.08 per tick. From 0 it reaches 1 after 13 ticks (0.96 after 12,
                // then clamped), so the ramp length depends on the tick rate.
                _clutchEngagement += 0.08f;
                if (_clutchEngagement > 1.0f) _clutchEngagement = 1.0f;
            }

            // 2. LOCK THE GAME'S GEARBOX TO THE SELECTED GEAR
            // Neutral uses the game's 1st gear, reverse uses gear 0.
            int gameGear;
            // Neutral runs in the game's 1st gear with engine power zeroed further down, and
            // reverse uses game gear 0. For example, car gear 3 maps to game gear 3, and bike gear
            // 1 maps to game gear 1 just like neutral does.
            if (isNeutral)
                gameGear = 1;
            else if (isReverse)
                gameGear = 0;
            else
                gameGear = _currentGear;

            // HighGear is overwritten every tick, so the stock value captured in OnVehicleChanged
            // is the only record ReleaseVehicleLock can restore.
            vehicle.HighGear = gameGear;
            vehicle.CurrentGear = gameGear;

            // 3. READ PLAYER INPUTS
            float throttle = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 71);
            float brake = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 72);
            float speedMPS = vehicle.Speed;

            if (isNeutral)
            {
                // NEUTRAL LOGIC: Completely disconnect engine power. 
                // The engine free-spins based on throttle, and coasts down to idle when released.
                Function.Call(SetVehicleCheatPowerIncrease, vehicle, 0.0f);
                _targetRPM = 0.2f + (throttle * 0.78f);
                // Each tick RPM moves 25% of the way toward the target, which runs from 0.2 at
                // idle to 0.98 at full throttle.
                vehicle.CurrentRPM = _targetRPM * 0.25f + vehicle.CurrentRPM * 0.75f; // Smooth throttle-to-RPM linkage
            }
            else if (isReverse)
            {
                // REVERSE LOGIC: Full power, forward throttle blocked.
                Function.Call(SetVehicleCheatPowerIncrease, vehicle, 1.0f);
                // Power stays at 1.0 in reverse. Throttle is blocked and gear 0 re-forced only
                // while throttle is pressed.
                if (throttle > 0.01f)
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 71, true); // Block forward throttle in reverse
                    vehicle.CurrentGear = 0; // Reverse mode
                }
            }
            else
            {
                // DRIVING LOGIC (1st through Top Gear)
                
                // Calculate shift limits in m/s (~27 km/h per gear)
                float gearTopSpeed = _currentGear * 7.5f;

                // Clutch control during driving to simulate smooth drive-off
                float clutchValue = 1.0f;

                // With gear 3 the slip limit is 22.5 m/s. At 9 m/s the ratio is 0.4, so power is
                // 0.4, with a floor of 0.15. Between 22.5 and 42 m/s (3 × 14) power stays 1.0.
                if (speedMPS < gearTopSpeed)
                {
                    // SPEED OF GEAR: Slipping clutch (smooth drive-off, creep, gentle launch)
                    if (_currentGear == 1)
                    {
                        // 1st GEAR: Extra power for a firm launch.
                        clutchValue = 1.4f;
                    }
                    else
                    {
                        // 2nd GEAR+: Clutch slip based on speed ratio to engage power smoothly
                        float speedRatio = speedMPS / gearTopSpeed;
                        if (speedRatio < 0.15f)
                            speedRatio = 0.15f;
                        clutchValue = speedRatio;
                    }
                }
                else
                {
                    // OVER SPEED LIMIT: cut power when the gear is over-revved
                    float gearMaxSpeed = _currentGear * 14.0f;
                    // Top gear is never cut, so it keeps full power beyond its own limit.
                    if (speedMPS > gearMaxSpeed && _currentGear < maxGear)
                    {
                        clutchValue = 0.1f;
                    }
                }

                // Scale with the clutch engagement animation
                float finalClutch = clutchValue * _clutchEngagement;
                Function.Call(SetVehicleCheatPowerIncrease, vehicle, finalClutch);

                // 4. LOW-SPEED BRAKING
                // Near standstill, block the brake input so the game does not reverse, and slow the vehicle directly
                if (speedMPS <= 0.6f && brake > 0.05f)
                {
                    Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 72, true);
                    Function.Call(Hash.SET_VEHICLE_BRAKE_LIGHTS, vehicle, true);
                    
                    // Decelerate speed in proportion to brake input
                    Vector3 moveVec = vehicle.Velocity;
                    if (moveVec.Length() > 0.05f)
                    {
                        // Full brake removes 12% of the velocity each tick. Below a length of 0.05
                        // the velocity is left to the game.
                        vehicle.Velocity = moveVec * (1.0f - brake * 0.12f);
                    }
                }

                // 5. UPDATE VISUAL ENGINE RPM WHILE THE CLUTCH ENGAGES
                if (_clutchEngagement < 0.95f)
                {
                    _targetRPM = 0.2f + (throttle * 0.75f); // Visual RPM ranges from idle to redline
                    vehicle.CurrentRPM = _targetRPM * 0.2f + vehicle.CurrentRPM * 0.8f; // Smooth visual RPM
                }
            }
        }

        private void DrawHud(bool shouldShow)
        {
            if (!_hudEnabled || !shouldShow || !_manualModeEnabled) return;

            string gearLabel = GetGearLabel();

            // Convert normalized HUD coordinates to pixel coordinates for drawing text.
            // In GTA V, standard resolution is typically 1280x720.
            int screenWidth = 1280;
            int screenHeight = 720;
            // HUD settings are fractions of the screen, scaled to a 1280x720 canvas. The defaults
            // put MANUAL at about (211, 593) and the gear line at about (211, 606).
            float pixelX = (_hudPosX + 0.005f) * screenWidth;
            float pixelY = (_hudPosY + 0.003f) * screenHeight; // Nudge MANUAL text up slightly to leave room for bracket line
            float gearX = (_hudPosX + 0.005f) * screenWidth;
            float gearY = (_hudPosY + 0.022f) * screenHeight;

            // Draw "MANUAL" status text in Cyan-Blue
            float manualScale = _hudScale * 0.75f;
            float gearScale = _hudScale * 1.2f;

            Color cyanColor = Color.FromArgb(255, 0, 191, 255); // Deep Sky Blue / Cyan

            // Draw MANUAL bar (Cyan Blue)
            TextElement manualText = new TextElement("MANUAL", new PointF(pixelX, pixelY), manualScale, cyanColor, GTA.UI.Font.ChaletLondon, Alignment.Left, true, false);
            manualText.Draw();

            // Draw Opening Cyan Bracket "[ "
            TextElement bracketOpen = new TextElement("[ ", new PointF(gearX, gearY), gearScale, cyanColor, GTA.UI.Font.ChaletLondon, Alignment.Left, true, false);
            bracketOpen.Draw();

            // Draw Gear Value (White) sandwiched in between
            float gearNumberOffset = 18.0f * (_hudScale / 0.45f);
            TextElement gearText = new TextElement(gearLabel, new PointF(gearX + gearNumberOffset, gearY), gearScale, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Left, true, false);
            gearText.Draw();

            // Draw Closing Cyan Bracket " ]"
            float closingOffset = gearNumberOffset + (16.0f * (_hudScale / 0.45f));
            TextElement bracketClose = new TextElement(" ]", new PointF(gearX + closingOffset, gearY), gearScale, cyanColor, GTA.UI.Font.ChaletLondon, Alignment.Left, true, false);
            bracketClose.Draw();
        }

        private string GetGearLabel()
        {
            if (!_isMotorcycle && _currentGear == 0) return "N";
            if (!_isMotorcycle && _currentGear == -1) return "R";
            if (_isMotorcycle && _currentGear == 0) return "N";
            // Bike gears show as raw values, so first gear above neutral reads "2".
            return _currentGear.ToString();
        }
    }
}
