// Stand-in for the Chassis mod's API (another mod, not to be had here): the two members the mod looks up.
// The stand-in game sets them with `chassis profile <code>` and `chassis fp on|off`.
using System.Collections.Generic;
using Il2CppScheduleOne.Vehicles;

namespace Chassis.Api
{
    public static class ChassisApi
    {
        public static readonly HashSet<string> Profiles = new HashSet<string>();

        public static bool FirstPersonActive { get; set; }

        // The profile for that vehicle's code (here the code itself), else null.
        public static object For(LandVehicle vehicle) => vehicle != null && Profiles.Contains(vehicle.vehicleCode) ? vehicle.vehicleCode : null;
    }
}
