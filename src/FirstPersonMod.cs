/*
 * Registers the mod with MelonLoader, builds its preferences and forwards loader events to the
 * camera code. OnInitializeMelon sets the logger and creates the config, and OnLateInitializeMelon
 * runs the Chassis lookup. OnUpdate runs the camera Tick every frame and logs only the first of a
 * run of failures, and a scene unload resets first person. Log and Cfg are static fields that
 * FirstPersonCamera and ChassisBridge read directly.
 */
using System;
using MelonLoader;
using UnityEngine.InputSystem;

[assembly: MelonInfo(typeof(MotoFirstPerson.MfpMod), "MotoFirstPerson", "1.0.0", "MotoFirstPerson")]

namespace MotoFirstPerson
{
    /// <summary>
    /// Every entry is read through Value where it is used, except ToggleKey, which is parsed once
    /// in the constructor into Toggle, so a later change of that entry does not change the key in
    /// use.
    /// </summary>
    internal class MfpConfig
    {
        public readonly MelonPreferences_Category Category;
        public readonly MelonPreferences_Entry<string> ToggleKey;
        public readonly MelonPreferences_Entry<bool> RememberView;
        public readonly MelonPreferences_Entry<bool> CarsWithoutChassis;
        public readonly MelonPreferences_Entry<float> FollowLean;
        public readonly MelonPreferences_Entry<float> LookSensitivity;
        public readonly MelonPreferences_Entry<float> BikeEyeUp;
        public readonly MelonPreferences_Entry<float> BikeEyeForward;
        public readonly MelonPreferences_Entry<float> CarEyeUp;
        public readonly MelonPreferences_Entry<float> CarEyeForward;
        public readonly MelonPreferences_Entry<float> NearClip;
        public readonly MelonPreferences_Entry<bool> VerboseLog;
        /// <summary>
        /// Stays V when ToggleKey cannot be parsed.
        /// </summary>
        public Key Toggle { get; private set; } = Key.V;

        public MfpConfig()
        {
            Category = MelonPreferences.CreateCategory("MotoFirstPerson", "MotoFirstPerson");
            ToggleKey = Category.CreateEntry("ToggleKey", "V",
                description: "Key that switches first person on/off while riding (UnityEngine.InputSystem.Key name, e.g. V, F6, C). V matches Chassis.");
            RememberView = Category.CreateEntry("RememberView", true,
                description: "Start in first person when you get on a bike if you left the last one in first person.");
            CarsWithoutChassis = Category.CreateEntry("CarsWithoutChassis", true,
                description: "Also give cars a first person view when Chassis is not installed (or has no profile for that car). " +
                             "With Chassis installed, its own view is used for its cars.");
            // Place clamps the value to 0..1, so 1.5 behaves like 1.
            FollowLean = Category.CreateEntry("FollowLean", 1f,
                description: "How much the view tilts with the bike in corners: 0 = horizon stays level, 1 = lean fully with the bike.");
            LookSensitivity = Category.CreateEntry("LookSensitivity", 1f,
                description: "Mouse look speed in first person (multiplied by the game's own look sensitivity).");
            BikeEyeUp = Category.CreateEntry("BikeEyeUp", 0.08f,
                description: "Bikes: eye height above the rider's head bone (meters).");
            BikeEyeForward = Category.CreateEntry("BikeEyeForward", 0.1f,
                description: "Bikes: eye distance in front of the rider's head bone (meters).");
            CarEyeUp = Category.CreateEntry("CarEyeUp", 0.7f,
                description: "Cars without Chassis: eye height above the seat point (meters).");
            CarEyeForward = Category.CreateEntry("CarEyeForward", 0f,
                description: "Cars without Chassis: eye offset forward from the seat point (meters).");
            // Set only ever lowers the camera's near clip to this value and never raises it.
            NearClip = Category.CreateEntry("NearClip", 0.03f,
                description: "Camera near clip plane in first person, so the handlebars/dashboard right in front of you are not cut off.");
            VerboseLog = Category.CreateEntry("VerboseLog", false,
                description: "Log extra detail (camera placement) for troubleshooting.");

            // Trimmed and parsed case-insensitively, so " f6 " gives F6; "None", an unknown name
            // or a null value falls back to V with a warning.
            if (Enum.TryParse(ToggleKey.Value?.Trim(), true, out Key k) && k != Key.None)
                Toggle = k;
            else
                MfpMod.Log.Warning($"ToggleKey '{ToggleKey.Value}' is not a valid key name, using V.");
        }
    }

    public class MfpMod : MelonMod
    {
        internal static MelonLogger.Instance Log;
        internal static MfpConfig Cfg;
        /// <summary>
        /// Set after a failed Tick and cleared by the next good one, so a repeating error is logged
        /// once per failing stretch.
        /// </summary>
        private static bool _tickFailed;

        public override void OnInitializeMelon()
        {
            // Assigned before the config is built, because the MfpConfig constructor may warn
            // through Log.
            Log = LoggerInstance;
            Cfg = new MfpConfig();
            Log.Msg($"MotoFirstPerson loaded. Press [{Cfg.Toggle}] on a motorcycle for first person.");
        }

        public override void OnLateInitializeMelon()
        {
            // Resolve guards itself, so this scan happens only once.
            ChassisBridge.Resolve();
            if (!ChassisBridge.Installed)
                Log.Msg(Cfg.CarsWithoutChassis.Value
                    ? "Chassis not installed: this mod also gives cars a first person view."
                    : "Chassis not installed and CarsWithoutChassis is off: first person on bikes only.");
        }

        public override void OnUpdate()
        {
            try
            {
                FirstPersonCamera.Tick();
                _tickFailed = false;
            }
            catch (Exception ex)
            {
                if (!_tickFailed) Log.Error($"Update failed (logged once until it works again): {ex}");
                _tickFailed = true;
            }
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Any scene unload turns first person off and forgets the last vehicle.
            FirstPersonCamera.Reset();
        }
    }
}
