/*
 * Prefix on RefreshSelectionIndicator that replaces a selected or owned color missing from
 * colorToButton with the map's first key, so both colors are keys of the map before the original
 * runs.
 */
using System.Linq;
using ScheduleOne.UI;
using ScheduleOne.Vehicles.Modification;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class VehicleModMenuFixPolicePatch
{
    public static void PrefixMethod(VehicleModMenu __instance) {
        if (!(__instance.colorToButton.ContainsKey(__instance.selectedColor)))
            __instance.selectedColor = __instance.colorToButton.Keys.First();
        
        if (!(__instance.colorToButton.ContainsKey(__instance.currentVehicle.OwnedColor)))
            __instance.currentVehicle.OwnedColor = __instance.colorToButton.Keys.First();
    }
}
