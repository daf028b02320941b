using HarmonyLib;
using Il2CppScheduleOne.Economy;

namespace BrineRo;

/// <summary>A dealer we've taken off the street can't accept contracts.</summary>
[HarmonyPatch(typeof(Dealer), nameof(Dealer.ShouldAcceptContract))]
internal static class HeldDealerPatch
{
    static bool Prefix(Dealer __instance, ref bool __result)
    {
        // Any dealer not held keeps the game's normal contract decision.
        if (!Heat.IsDealerHeld(__instance.ID)) return true;

        __result = false;
        return false;
    }
}
