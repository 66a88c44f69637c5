/*
 * Looks for an optional loaded assembly named Chassis by reflection and caches its static
 * FirstPersonActive property and its For(LandVehicle) method. Resolve does the search once;
 * FirstPersonActive and HasProfile then read the cached handles. Both return false whenever the
 * assembly, the member or the call is missing or throws, so callers get a plain answer and never
 * an exception.
 */
using System;
using System.Reflection;
using Il2CppScheduleOne.Vehicles;

namespace MotoFirstPerson
{
    // Optional link to the Chassis mod, looked up by reflection so no reference to it is needed.
    internal static class ChassisBridge
    {
        /// <summary>
        /// Set before the try, so the assembly scan runs at most once even when it throws or finds
        /// nothing.
        /// </summary>
        private static bool _resolved;
        private static PropertyInfo _firstPersonActive;
        private static MethodInfo _profileFor;

        /// <summary>
        /// True once the API type is found, even if one or both members are missing; each accessor
        /// checks its own member again.
        /// </summary>
        public static bool Installed { get; private set; }

        public static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                Type api = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name != "Chassis") continue;
                    // Passing false makes a missing type come back as null instead of throwing, so
                    // the loop just moves on.
                    api = asm.GetType("Chassis.Api.ChassisApi", false);
                    if (api != null) break;
                }
                if (api == null) return;

                _firstPersonActive = api.GetProperty("FirstPersonActive", BindingFlags.Static | BindingFlags.Public);
                // Only a public static For whose parameter list matches a single LandVehicle is
                // picked; otherwise the handle stays null and HasProfile always answers false.
                _profileFor = api.GetMethod("For", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(LandVehicle) }, null);
                Installed = true;
                MfpMod.Log.Msg($"Chassis found (FirstPersonActive {(_firstPersonActive != null ? "ok" : "missing")}, For() {(_profileFor != null ? "ok" : "missing")}). " +
                               "Chassis keeps first person for its cars; this mod covers bikes and cars without a Chassis profile.");
            }
            catch (Exception ex)
            {
                MfpMod.Log.Warning("Looking for Chassis failed, acting as if it is not installed: " + ex.Message);
                Installed = false;
            }
        }

        public static bool FirstPersonActive
        {
            get
            {
                if (!Installed || _firstPersonActive == null) return false;
                try
                {
                    // A getter that throws or returns a non-bool lands in the catch and reads as
                    // false.
                    return (bool)_firstPersonActive.GetValue(null);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool HasProfile(LandVehicle vehicle)
        {
            if (!Installed || _profileFor == null || vehicle == null) return false;
            try
            {
                // Any non-null result counts as a profile; the returned object itself is thrown
                // away.
                return _profileFor.Invoke(null, new object[] { vehicle }) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
