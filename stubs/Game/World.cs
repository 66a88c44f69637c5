// Stand-in game world and frame loop: loads the mods of Mods/ as MelonLoader does, builds the local player, the
// player camera and the vehicles, and runs the commands of standard input (listed in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace StandInGame
{
    internal static class World
    {
        private static readonly Dictionary<string, LandVehicle> Vehicles = new Dictionary<string, LandVehicle>();
        private static readonly List<AvatarAnimation> Animations = new List<AvatarAnimation>();
        private static List<MelonMod> _mods;
        private static Player _local;
        private static Camera _lens;

        private static void Main()
        {
            _mods = MelonMod.LoadAll("Mods");
            Build();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a.Length > 0) Run(a);
            }
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Build()
        {
            new Transform().Add(new Settings());
            Cursor.lockState = CursorLockMode.Locked;

            Transform rig = new Transform();
            PlayerCamera pc = rig.Add(new PlayerCamera());
            _lens = pc.Camera = new Transform(rig) { localPosition = new Vector3(0f, 0.05f, 0.12f) }.Add(new Camera());

            _local = Player.Local = new Transform().Add(new Player { IsLocalPlayer = true });
            Transform body = new Transform(_local.transform);
            Avatar avatar = _local.Avatar = body.Add(new Avatar());
            Animations.Add(avatar.Animation = body.Add(new AvatarAnimation { Rider = _local }));
            Transform head = new Transform(body) { localPosition = new Vector3(0f, 0.72f, 0.04f) };
            avatar.Effects = body.Add(new AvatarEffects { HeadBone = head });
            // Hair and glasses are small and at the head; a hidden earring is off; shoulders and torso are large.
            Part(head, new Vector3(0f, 0.08f, -0.02f), 0.1f, true);
            Part(head, new Vector3(0f, 0.02f, 0.09f), 0.07f, true);
            Part(head, new Vector3(0.08f, -0.02f, 0f), 0.02f, false);
            Part(body, new Vector3(0f, 0.55f, 0f), 0.3f, true);
            Part(body, new Vector3(0f, 0.3f, 0f), 0.35f, true);
        }

        private static void Part(Transform parent, Vector3 at, float extent, bool enabled) =>
            new Transform(parent) { localPosition = at }.Add(new Renderer { extents = new Vector3(extent, extent, extent), enabled = enabled });

        // Every vehicle has one seat; new ones stand side by side, 10 m apart.
        private static LandVehicle Spawn(string code)
        {
            Transform root = new Transform { localPosition = new Vector3(10f * Vehicles.Count, 0f, 0f) };
            root.Add(new NetworkObject());
            root.Add(new VehicleCamera());
            LandVehicle lv = root.Add(new LandVehicle { vehicleCode = code });
            lv.Seats = new[] { new Transform(root) { localPosition = new Vector3(0f, 0.8f, -0.2f) }.Add(new VehicleSeat { Vehicle = lv }) };
            return Vehicles[code] = lv;
        }

        private static void Frame()
        {
            foreach (MelonMod mod in _mods) mod.OnUpdate();
            // Unity calls LateUpdate on every enabled behaviour each frame; here it runs only for
            // the ridden vehicle's VehicleCamera and the listed avatar animations, after every
            // mod's OnUpdate, as in Unity's order.
            _local.Seat?.Vehicle.GetComponent<VehicleCamera>().LateUpdate();
            foreach (AvatarAnimation anim in Animations) anim.LateUpdate();
            Keyboard.current.Pressed.Clear();
            GameInput.MouseDelta = default;
        }

        private static void Run(string[] a)
        {
            switch (a[0])
            {
                case "ride":
                    _local.EnterVehicle((Vehicles.TryGetValue(a[1], out LandVehicle lv) ? lv : Spawn(a[1])).Seats[0]);
                    break;
                case "exit":
                    _local.ExitVehicle();
                    break;
                case "key":
                    Keyboard.current.Pressed.Add(Enum.Parse<Key>(a[1], true));
                    break;
                case "mouse":
                    GameInput.MouseDelta = new Vector2(F(a[1]), F(a[2]));
                    break;
                case "pose":
                    _local.Seat?.Vehicle.transform.SetPositionAndRotation(new Vector3(F(a[1]), F(a[2]), F(a[3])), Quaternion.Euler(F(a[4]), F(a[5]), F(a[6])));
                    break;
                case "typing":
                    GameInput.IsTyping = a[1] == "on";
                    break;
                case "cursor":
                    Cursor.lockState = a[1] == "locked" ? CursorLockMode.Locked : CursorLockMode.None;
                    break;
                case "sensitivity":
                    Singleton<Settings>.Instance.LookSensitivity = F(a[1]);
                    break;
                case "frame":
                    for (int i = a.Length > 1 ? int.Parse(a[1]) : 1; i > 0; i--) Frame();
                    Transform t = _lens.transform;
                    Console.WriteLine($"lens {t.position:F3} forward {t.forward:F3} up {t.rotation * Vector3.up:F3} near {_lens.nearClipPlane:0.###} " +
                                      $"DisableHead {_local.Avatar.Effects.DisableHead} shadow-only {_local.Avatar.GetComponentsInChildren<Renderer>().Count(r => r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)}");
                    break;
                case "unload":
                    // The build index is fixed at 1 whatever the scene; MelonLoader passes the
                    // unloaded scene's own build index.
                    foreach (MelonMod mod in _mods) mod.OnSceneWasUnloaded(1, a[1]);
                    break;
                case "chassis":
                    Chassis(a[1], a[2]);
                    break;
                default:
                    Console.WriteLine("unknown command: " + string.Join(" ", a));
                    break;
            }
        }

        // Sets the Chassis stand-in, when it was loaded from Mods/.
        private static void Chassis(string what, string value)
        {
            Type api = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "Chassis")?.GetType("Chassis.Api.ChassisApi");
            if (api == null)
                Console.WriteLine("Chassis stand-in not loaded");
            else if (what == "profile")
                ((HashSet<string>)api.GetField("Profiles").GetValue(null)).Add(value);
            else
                api.GetProperty("FirstPersonActive").SetValue(null, value == "on");
        }
    }
}
