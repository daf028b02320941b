using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;

namespace BrineRo;

/// <summary>Stops a nervous customer from trying to generate a deal.</summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.ShouldTryGenerateDeal))]
internal static class NervousCustomerPatch
{
    static bool Prefix(Customer __instance, ref bool __result)
    {
        var npc = __instance.GetComponent<NPC>();
        // Customers without an NPC component, or not nervous, run the game's own logic unchanged.
        if (npc == null || !Heat.IsNervous(npc.ID)) return true;

        // Skipping the original with a false result means no deal is attempted.
        __result = false;
        return false;
    }
}
