// Stand-in for the game's own types that the mod uses (Il2CppScheduleOne.*, FishNet's NetworkObject): called
// members only. The methods the mod patches do what the game's do here and are never inlined.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppFishNet.Object
{
    /// <summary>
    /// An empty class in this stub; FishNet's NetworkObject carries the object's network identity,
    /// ownership and spawn state.
    /// </summary>
    public class NetworkObject : MonoBehaviour { }
}

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping;
        public static Vector2 MouseDelta;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected Singleton() { Instance = (T)this; }
    }

    public class PlayerSingleton<T> : Singleton<T> where T : Singleton<T> { }

    public class Settings : Singleton<Settings>
    {
        public float LookSensitivity = 1f;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public bool IsLocalPlayer;
        public Avatar Avatar;
        internal VehicleSeat Seat;
        public bool IsInVehicle => Seat != null;
        public NetworkObject CurrentVehicle => Seat?.Vehicle.GetComponent<NetworkObject>();

        // Sits down, leaving any seat held before without ExitVehicle.
        internal void EnterVehicle(VehicleSeat seat)
        {
            if (Seat != null) LeaveSeat();
            Seat = seat;
            seat.Occupant = this;
            if (IsLocalPlayer) seat.Vehicle.localPlayerSeat = seat;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            if (Seat != null) LeaveSeat();
        }

        private void LeaveSeat()
        {
            Seat.Occupant = null;
            if (IsLocalPlayer) Seat.Vehicle.localPlayerSeat = null;
            Seat = null;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation;
        public AvatarEffects Effects;
    }

    public class AvatarEffects : MonoBehaviour
    {
        public bool DisableHead;
        public Transform HeadBone;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        internal Player Rider;

        // Poses the avatar on its rider's seat.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            Transform seat = Rider?.Seat?.transform;
            if (seat != null) transform.SetPositionAndRotation(seat.position, seat.rotation);
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string vehicleCode;
        public VehicleSeat[] Seats;
        public VehicleSeat localPlayerSeat;
    }

    public class VehicleSeat : MonoBehaviour
    {
        public Player Occupant;
        internal LandVehicle Vehicle;
    }

    // The game's third person camera: behind and above the vehicle the local player rides.
    public class VehicleCamera : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            Transform v = transform;
            PlayerSingleton<PlayerCamera>.Instance.transform.SetPositionAndRotation(v.TransformPoint(new Vector3(0f, 2f, -5f)), v.rotation * Quaternion.Euler(10f, 0f, 0f));
        }
    }
}
