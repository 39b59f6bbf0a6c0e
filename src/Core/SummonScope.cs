using System;
using System.Collections.Generic;

namespace MagicStaffTweaker.Core
{
    /// <summary>Which staff a summoned creature belongs to, by the creature's prefab name.</summary>
    public static class SummonScope
    {
        private static readonly Dictionary<string, string> StaffByCreature = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Skeleton_Friendly"] = "StaffSkeleton", ["SkeletonArcher_Friendly"] = "StaffSkeleton",
            ["Troll_Summoned"] = "StaffRedTroll",
            ["staff_greenroots_tentaroot"] = "StaffGreenRoots",
            ["Boar_spiritcaller"] = "StaffSpiritCaller", ["Wolf_spiritcaller"] = "StaffSpiritCaller", ["Moose_spiritcaller"] = "StaffSpiritCaller", ["Bjorn_spiritcaller"] = "StaffSpiritCaller"
        };

        /// <summary>
        /// The staff prefab whose summons the object is, or null. An instance's name is its prefab's
        /// name with a suffix such as "(Clone)".
        /// </summary>
        public static string StaffForCreature(string objectName)
        {
            foreach (var creature in StaffByCreature)
            {
                if (objectName.StartsWith(creature.Key, StringComparison.Ordinal)) return creature.Value;
            }
            return null;
        }

        public static bool BelongsToStaff(string staffPrefab, string objectName)
        {
            return StaffForCreature(objectName) == staffPrefab;
        }
    }
}
