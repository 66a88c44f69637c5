/*
 * Gives the local player a first person camera while riding a land vehicle that Classify accepts:
 * a bike, or a car when the config allows it and the Chassis bridge reports no profile. MfpMod
 * calls Tick every frame to follow vehicle changes, the toggle key, Chassis taking over and mouse
 * look. Set switches the mode, saves and restores the near clip plane and hides or shows the
 * rider's head. Harmony postfixes call Place after the vehicle camera's LateUpdate and after the
 * local avatar animation's LateUpdate, so it overwrites the game's camera pose. All state is
 * static and shared by these paths.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Keyboard = UnityEngine.InputSystem.Keyboard;

namespace MotoFirstPerson
{
    /// <summary>
    /// None means this mod leaves the vehicle alone; Bike aims from the head bone and hides the
    /// head; Car aims from the seat.
    /// </summary>
    internal enum RideKind
    {
        None,
        Bike,
        Car,
    }

    // First person for land vehicles:
    //   bikes   (motorcycles and bicycles)
    //   any car (only while Chassis has no profile for it and CarsWithoutChassis is on)
    internal static class FirstPersonCamera
    {
        public static bool Active { get; private set; }

        private static RideKind _kind;
        private static LandVehicle _vehicle; // the vehicle the first-person view belongs to
        /// <summary>
        /// The vehicle seen on the previous Tick, tracked even while first person is off, so
        /// boarding, leaving or switching vehicles is noticed.
        /// </summary>
        private static LandVehicle _lastVehicle;
        /// <summary>
        /// Only key presses change it, so leaving a vehicle keeps it; with RememberView it turns
        /// first person back on for the next vehicle that qualifies.
        /// </summary>
        private static bool _wantFirstPerson; // last toggle state the player asked for

        // Head hiding: set the avatar's DisableHead flag and turn the renderers right around the
        // head bone to shadows only, then restore both on the way out.
        private static AvatarEffects _effects;
        /// <summary>
        /// DisableHead as it was before hiding; ShowHead writes it back.
        /// </summary>
        private static bool _disableHeadBefore;
        /// <summary>
        /// Each renderer made shadow-only, paired with its previous mode; emptied on restore.
        /// </summary>
        private static readonly List<KeyValuePair<Renderer, ShadowCastingMode>> _hidden = new List<KeyValuePair<Renderer, ShadowCastingMode>>();

        // Manual look: the mouse drives a head-look offset on top of the vehicle-aligned base orientation.
        private static float _yaw;   // degrees, + = look right (clamped to +/- MaxYaw)
        private static float _pitch; // degrees, + = look down
        /// <summary>
        /// Pitch runs from 70 degrees up to 65 degrees down; yaw from 130 degrees left to 130
        /// right.
        /// </summary>
        private const float MaxYaw = 130f;
        private const float MinPitch = -70f;
        private const float MaxPitch = 65f;
        /// <summary>
        /// Base factor multiplied by the config and game sensitivities: 0.6 x 1 x 1 turns a 10-unit
        /// mouse move into 6 degrees.
        /// </summary>
        private const float MouseScale = 0.6f;

        /// <summary>
        /// -1 means nothing saved; the restore in Set only writes back a positive value.
        /// </summary>
        private static float _savedNearClip = -1f;

        /// <summary>
        /// Native pointer of the local avatar's animation, taken in Set(true) and zeroed in
        /// Set(false); matching by pointer lets the animation postfix pick the local rider among
        /// all avatars.
        /// </summary>
        private static IntPtr _localAnimPtr = IntPtr.Zero;

        public static bool IsLocalAnimation(AvatarAnimation anim) => anim != null && anim.Pointer == _localAnimPtr;

        private static bool _announced;          // one-time log of the first placement
        /// <summary>
        /// Never reset, so the missing-head warning appears once per session.
        /// </summary>
        private static bool _headMissingLogged;
        private static bool _placeFailed;

        /// <summary>
        /// Exact codes compared case-insensitively; IsBikeCode also accepts other codes by suffix.
        /// </summary>
        private static readonly HashSet<string> BikeCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "s1_offroad_motorcycle", "s1_street_motorcycle", "s1_cruiser_motorcycle", "s1_offroad_bicycle", "s1_street_bicycle",
        };

        // Known bike codes, or any motorcycle/bicycle code by its suffix.
        public static bool IsBikeCode(string code)
        {
            // "S1_Street_Bicycle" matches the set, "custom_motorcycle" matches the suffix, and
            // null or empty is rejected before any lookup.
            if (string.IsNullOrEmpty(code)) return false;
            return BikeCodes.Contains(code)
                || code.EndsWith("_motorcycle", StringComparison.OrdinalIgnoreCase)
                || code.EndsWith("_bicycle", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null unless the player is in a vehicle whose network object carries a LandVehicle
        /// component.
        /// </summary>
        private static LandVehicle CurrentVehicle(Player local)
        {
            if (local == null || !local.IsInVehicle) return null;
            NetworkObject veh = local.CurrentVehicle;
            if (veh == null) return null;
            return veh.GetComponent<LandVehicle>();
        }

        /// <summary>
        /// The Chassis profile check comes first, so even a profiled bike goes to Chassis; bikes
        /// qualify regardless of CarsWithoutChassis, and every other vehicle counts as a car only
        /// while that option is on.
        /// </summary>
        private static RideKind Classify(LandVehicle lv)
        {
            if (lv == null) return RideKind.None;
            // Vehicles with a Chassis profile are left to Chassis' own first person.
            if (ChassisBridge.HasProfile(lv)) return RideKind.None;
            if (IsBikeCode(lv.vehicleCode)) return RideKind.Bike;
            if (!MfpMod.Cfg.CarsWithoutChassis.Value) return RideKind.None;
            return RideKind.Car;
        }

        public static void Tick()
        {
            Player local = Player.Local;
            LandVehicle current = CurrentVehicle(local);

            // Switching from bike A, in first person, to bike B turns first person off for A, then
            // back on for B, because _wantFirstPerson is still true.
            if (current != _lastVehicle)
            {
                if (Active) Set(false, "changed vehicle");
                _lastVehicle = current;
                if (current != null && MfpMod.Cfg.RememberView.Value && _wantFirstPerson && Classify(current) != RideKind.None)
                {
                    Set(true, "remembered view");
                }
            }

            // First person is kept only while the player rides the very vehicle it was set up for;
            // returning skips key and look handling this frame.
            if (Active && (current == null || current != _vehicle))
            {
                Set(false, "not riding");
                return;
            }
            // Chassis turned first person on for this vehicle: it owns the camera from now on.
            if (Active && ChassisBridge.FirstPersonActive)
            {
                Set(false, "Chassis first person took over");
                return;
            }

            // The toggle is ignored while typing; turning on needs a vehicle Classify accepts, and
            // turning off always works.
            if (current != null && !GameInput.IsTyping)
            {
                Keyboard kb = Keyboard.current;
                if (kb != null && kb[MfpMod.Cfg.Toggle].wasPressedThisFrame)
                {
                    if (Active)
                        Set(false, $"{MfpMod.Cfg.Toggle} pressed");
                    else if (Classify(current) != RideKind.None)
                        Set(true, $"{MfpMod.Cfg.Toggle} pressed");
                    // Stores the result rather than the request, so a press on a vehicle that does
                    // not qualify leaves it false.
                    _wantFirstPerson = Active;
                }
            }

            // Manual look.
            if (Active && !GameInput.IsTyping && Cursor.lockState == CursorLockMode.Locked)
            {
                // With config 1 and a game setting of 2, each mouse unit turns the view by 1.2
                // degrees.
                float sens = MouseScale * MfpMod.Cfg.LookSensitivity.Value;
                if (Singleton<Settings>.InstanceExists)
                    sens *= Singleton<Settings>.Instance.LookSensitivity;
                Vector2 md = GameInput.MouseDelta;
                _yaw = Mathf.Clamp(_yaw + md.x * sens, -MaxYaw, MaxYaw);
                // Subtracting makes moving the mouse up lower the pitch, which looks up since
                // positive pitch looks down.
                _pitch = Mathf.Clamp(_pitch - md.y * sens, MinPitch, MaxPitch);
            }
        }

        // External reset (world unload etc.)
        public static void Reset()
        {
            if (Active) Set(false, "world unloaded");
            // Clearing it makes the next Tick treat the current vehicle as newly boarded, so a
            // remembered view can come back.
            _lastVehicle = null;
        }

        /// <summary>
        /// A no-op when already in the requested state. Turning on re-classifies the current
        /// vehicle and returns quietly on None, leaving Active false. Each real switch zeroes the
        /// look offsets and re-arms the one-time placement log.
        /// </summary>
        public static void Set(bool on, string why)
        {
            if (on == Active) return;
            Player local = Player.Local;
            if (on)
            {
                LandVehicle lv = CurrentVehicle(local);
                RideKind rk = Classify(lv);
                if (rk == RideKind.None) return;
                _vehicle = lv;
                _kind = rk;
            }

            Active = on;
            _yaw = 0f;
            _pitch = 0f;
            _announced = false;
            _placeFailed = false;
            Camera pc = PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance.Camera : null;
            if (pc != null)
            {
                if (on)
                {
                    // Only pull the near clip closer, never push it back out.
                    _savedNearClip = pc.nearClipPlane;
                    // A game value of 0.3 with a config of 0.03 becomes 0.03; a config of 0.5
                    // leaves 0.3 alone.
                    pc.nearClipPlane = Mathf.Min(pc.nearClipPlane, MfpMod.Cfg.NearClip.Value);
                }
                else if (_savedNearClip > 0f)
                {
                    pc.nearClipPlane = _savedNearClip;
                }
            }

            if (on)
            {
                Avatar av = local != null ? local.Avatar : null;
                _localAnimPtr = av != null && av.Animation != null ? av.Animation.Pointer : IntPtr.Zero;
                // Cars keep the head visible; only bikes hide it.
                if (_kind == RideKind.Bike) HideHead(av);
            }
            else
            {
                // Safe for cars too: nothing was hidden, so _effects is null and the list is
                // empty.
                ShowHead();
                _vehicle = null;
                _kind = RideKind.None;
                _localAnimPtr = IntPtr.Zero;
            }

            string code = on && _vehicle != null ? _vehicle.vehicleCode : "";
            MfpMod.Log.Msg($"First person {(on ? "on" : "off")} ({why}){(on ? $" on {code} as {_kind}" : "")}.");
        }

        /// <summary>
        /// Without Effects it returns before touching any renderer; with Effects but no head bone,
        /// DisableHead is still set and ShowHead restores it later.
        /// </summary>
        private static void HideHead(Avatar avatar)
        {
            if (avatar == null) return;
            _effects = avatar.Effects;
            Transform head = null;
            if (_effects != null)
            {
                _disableHeadBefore = _effects.DisableHead;
                _effects.DisableHead = true;
                head = _effects.HeadBone;
            }
            if (head == null) return;

            // Small renderers centred close to the head (hair, hats, glasses) are made shadow-only.
            Vector3 headPos = head.position;
            foreach (Renderer r in avatar.GetComponentsInChildren<Renderer>())
            {
                // Disabled and already shadow-only renderers are skipped, so restoring never
                // changes them.
                if (r == null || !r.enabled || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                Bounds b = r.bounds;
                // A renderer qualifies if its bounds centre is within 0.3 m of the head bone and
                // its half-diagonal is at most 0.4 m; a body mesh with extents of 0.9 m is left
                // visible.
                if (Vector3.Distance(b.center, headPos) > 0.3f) continue;
                if (b.extents.magnitude > 0.4f) continue;
                _hidden.Add(new KeyValuePair<Renderer, ShadowCastingMode>(r, r.shadowCastingMode));
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }

            if (MfpMod.Cfg.VerboseLog.Value)
                MfpMod.Log.Msg($"Head hidden: DisableHead set, {_hidden.Count} head part(s) shadow-only.");
        }

        private static void ShowHead()
        {
            // Renderers destroyed in the meantime are skipped by the null check.
            if (_effects != null) _effects.DisableHead = _disableHeadBefore;
            _effects = null;
            foreach (KeyValuePair<Renderer, ShadowCastingMode> kv in _hidden)
            {
                if (kv.Key != null) kv.Key.shadowCastingMode = kv.Value;
            }
            _hidden.Clear();
        }

        /// <summary>
        /// Recomputes the eye point and view rotation from the vehicle and writes them to the
        /// PlayerCamera rig; any exception turns first person off.
        /// </summary>
        public static void Place(string from)
        {
            if (!Active || _vehicle == null) return;
            try
            {
                if (!PlayerSingleton<PlayerCamera>.InstanceExists) return;
                Player local = Player.Local;
                if (local == null) return;

                Transform vt = _vehicle.transform;
                Quaternion vehicleRot = vt.rotation;
                Quaternion baseRot = vehicleRot;
                Vector3 fwd = vt.forward;
                // Blend between a level horizon (heading only) and the vehicle's full lean.
                float lean = Mathf.Clamp01(MfpMod.Cfg.FollowLean.Value);
                // Stays on the full vehicle rotation when lean is about 1 or the vehicle points
                // nearly straight up or down, where a look rotation with world up as its up vector
                // breaks down; lean 0.5 gives a view halfway between level and leaning.
                if (lean < 0.999f && Mathf.Abs(fwd.y) < 0.95f)
                    baseRot = Quaternion.Slerp(Quaternion.LookRotation(fwd, Vector3.up), vehicleRot, lean);

                Vector3 eye;
                if (_kind == RideKind.Bike)
                {
                    Transform head = HeadOf(local);
                    if (head != null)
                    {
                        // The offset uses the vehicle rotation, not the levelled one, so the eye
                        // stays fixed relative to the rider while the view is levelled.
                        eye = head.position + vehicleRot * new Vector3(0f, MfpMod.Cfg.BikeEyeUp.Value, MfpMod.Cfg.BikeEyeForward.Value);
                    }
                    else
                    {
                        if (!_headMissingLogged)
                        {
                            _headMissingLogged = true;
                            MfpMod.Log.Warning("Rider head bone not found; using a fixed eye point above the bike instead.");
                        }
                        // Fallback eye in vehicle space: 1.45 m up and 0.15 m back from the
                        // vehicle origin.
                        eye = vt.TransformPoint(new Vector3(0f, 1.45f, -0.15f));
                    }
                }
                else
                {
                    Transform seat = SeatOf(local, _vehicle);
                    // Falls back to the vehicle origin when no seat holds the local player.
                    eye = (seat != null ? seat.position : vt.position) + vehicleRot * new Vector3(0f, MfpMod.Cfg.CarEyeUp.Value, MfpMod.Cfg.CarEyeForward.Value);
                }

                // Yaw turns around the base up axis first, then pitch tilts around the turned
                // right axis, so looking sideways and down stays level.
                Quaternion look = baseRot * Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_pitch, 0f, 0f);
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                Transform rig = pc.transform;
                rig.SetPositionAndRotation(eye, look);
                // If the lens sits below PlayerCamera, shift the rig so the lens itself lands on the eye.
                Transform lens = pc.Camera != null ? pc.Camera.transform : rig;
                if (lens != rig)
                {
                    // Rotation is corrected before position because the lens position depends on
                    // the rig's rotation; afterwards the lens sits exactly at the eye with the
                    // look rotation.
                    rig.rotation = look * Quaternion.Inverse(lens.rotation) * rig.rotation;
                    rig.position += eye - lens.position;
                }

                if (!_announced)
                {
                    _announced = true;
                    if (MfpMod.Cfg.VerboseLog.Value)
                        MfpMod.Log.Msg($"Camera placed from {from}: eye {eye:F2} (vehicle-local {vt.InverseTransformPoint(eye):F2}), " +
                                       $"vehicle rot {vt.rotation.eulerAngles:F0}, lens {(lens == rig ? "is" : "under")} PlayerCamera.");
                }
                _placeFailed = false;
            }
            catch (Exception ex)
            {
                if (!_placeFailed)
                    MfpMod.Log.Error("Placing the first person camera failed, back to the normal camera: " + ex);
                _placeFailed = true;
                Set(false, "camera error");
            }
        }

        /// <summary>
        /// Reads the same head bone that HideHead uses.
        /// </summary>
        private static Transform HeadOf(Player local)
        {
            Avatar av = local.Avatar;
            if (av == null) return null;
            AvatarEffects fx = av.Effects;
            if (fx == null) return null;
            return fx.HeadBone;
        }

        /// <summary>
        /// The seat the vehicle records for the local player wins; otherwise the seats are scanned
        /// for an occupant whose native pointer equals the local player's.
        /// </summary>
        private static Transform SeatOf(Player local, LandVehicle lv)
        {
            VehicleSeat own = lv.localPlayerSeat;
            if (own != null) return own.transform;
            var seats = lv.Seats;
            if (seats == null) return null;
            foreach (VehicleSeat seat in seats)
            {
                if (seat != null && seat.Occupant != null && seat.Occupant.Pointer == local.Pointer)
                    return seat.transform;
            }
            return null;
        }
    }

    // With first person active we re-run our placement every frame after the game's own
    // vehicle camera has run.
    [HarmonyPatch(typeof(VehicleCamera), "LateUpdate")]
    internal static class VehicleCameraLatePatch
    {
        /// <summary>
        /// Runs after other postfixes on this LateUpdate, so this pose is the last one written.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            if (FirstPersonCamera.Active) FirstPersonCamera.Place("vehicle camera");
        }
    }

    // Place again once the local rider's avatar has been posed, so the eye follows the head bone.
    [HarmonyPatch(typeof(AvatarAnimation), "LateUpdate")]
    internal static class AvatarAnimationLatePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(AvatarAnimation __instance)
        {
            // Runs for every avatar's animation; the pointer match keeps it to the local rider.
            if (FirstPersonCamera.IsLocalAnimation(__instance)) FirstPersonCamera.Place("rider pose");
        }
    }

    // Leave first person before the local player gets off the vehicle.
    [HarmonyPatch(typeof(Player), "ExitVehicle")]
    internal static class ExitVehiclePatch
    {
        /// <summary>
        /// Runs before ExitVehicle, so the head and near clip are restored while still seated;
        /// errors are logged and swallowed so the exit still goes ahead.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance.IsLocalPlayer && FirstPersonCamera.Active)
                    FirstPersonCamera.Set(false, "exited vehicle");
            }
            catch (Exception ex)
            {
                MfpMod.Log.Error("Leaving first person on exit failed: " + ex.Message);
            }
        }
    }
}
