/*
 * Prefix on DailySummary.Open. If the character creator is open it closes the summary; otherwise
 * it opens the sleep canvas when that menu is not already open. The original Open still runs,
 * because the prefix returns void.
 */
using ScheduleOne.AvatarFramework.Customization;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI;

namespace ScheduleDedicatedServerClientMod.Repeat2;

public class ServerSleepFixPatch
{
    public static void PrefixMethod(DailySummary __instance)
    {
        var characterCreator = Singleton<CharacterCreator>.instance;
        if (characterCreator != null && characterCreator.IsOpen)
        {
            __instance.Close();
        }
        else
        {
            var sleepCanvas = Singleton<SleepCanvas>.Instance;
            if (!sleepCanvas.IsMenuOpen)
                sleepCanvas.SetIsOpen(true);
        }
    }
}
