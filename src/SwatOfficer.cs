/*
 * Defines the SWAT officers used on raids as physical NPCs that all share one prefab setup. Each
 * of the four sealed subclasses supplies only a number, which sets its id, its display name and a
 * small height offset. ConfigurePrefab spawns them at Raids.Staging with fixed clothing and gear
 * layers, and OnCreated then builds that appearance.
 */
using UnityEngine;
using S1API.Entities;

namespace BrineRo;

/// <summary>
/// A SWAT officer sent on a raid, wearing a respirator and body armour.
/// </summary>
public abstract class SwatOfficer : NPC
{
    private static readonly Color Black = new(0.07f, 0.07f, 0.08f);
    private static readonly Color Navy = new(0.10f, 0.12f, 0.17f);

    /// <summary>
    /// Feeds the "brinero_swat_N" id and the "Unit N" name, so each subclass needs its own value to
    /// keep the ids distinct.
    /// </summary>
    protected abstract int Number { get; }

    public override bool IsPhysical => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        builder
            .WithIdentity($"brinero_swat_{Number}", "SWAT", $"Unit {Number}")
            .WithSpawnPosition(Raids.Staging)
            .WithAppearanceDefaults(avatar =>
            {
                avatar.Gender = 0f;
                // Number 1 gives a height of 1.02 and Number 4 gives 1.08, so the squad members
                // differ slightly in height.
                avatar.Height = 1f + Number * 0.02f;
                avatar.Weight = 0.65f;
                avatar.HairPath = "Avatar/Hair/BuzzCut/BuzzCut";
                avatar.WithFaceLayer("Avatar/Layers/Face/Face_SlightFrown", Color.black);
                avatar.WithBodyLayer("Avatar/Layers/Top/Buttonup", Navy);
                avatar.WithBodyLayer("Avatar/Layers/Bottom/CargoPants", Black);
                avatar.WithBodyLayer("Avatar/Layers/Accessories/Gloves", Black);
                avatar.WithAccessoryLayer("Avatar/Accessories/Chest/BulletproofVest/BulletproofVest_Police", Color.white);
                avatar.WithAccessoryLayer("Avatar/Accessories/Waist/PoliceBelt/PoliceBelt", Color.white);
                avatar.WithAccessoryLayer("Avatar/Accessories/Feet/CombatBoots/CombatBoots", Black);
                avatar.WithAccessoryLayer("Avatar/Accessories/Head/Beanie/Beanie", Black);
                avatar.WithAccessoryLayer("Avatar/Accessories/Head/Respirator/Respirator", Color.white);
            });
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // Runs after base.OnCreated so the layers set in ConfigurePrefab are applied to the
        // created NPC.
        Appearance.Build();
    }
}

public sealed class SwatOfficerOne : SwatOfficer { protected override int Number => 1; }
public sealed class SwatOfficerTwo : SwatOfficer { protected override int Number => 2; }
public sealed class SwatOfficerThree : SwatOfficer { protected override int Number => 3; }
public sealed class SwatOfficerFour : SwatOfficer { protected override int Number => 4; }
