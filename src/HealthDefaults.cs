/*
 * Sets a float config entry's default to a valid vanilla health value, then repairs the entry's
 * current value if that value is not positive and finite.
 */
using System.Reflection;

namespace MagicStaffTweaker
{
    /// <summary>Keeps a health config entry's default in sync with the resolved vanilla value.</summary>
    public static class HealthDefaults
    {
        /// <summary>
        /// Looks up the non-public DefaultValue backing field by reflection. If the field is
        /// absent, this is null and Apply skips the default update.
        /// </summary>
        private static readonly FieldInfo DefaultField = typeof(BepInEx.Configuration.ConfigEntryBase).GetField(
            "<DefaultValue>k__BackingField",
            BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Apply(BepInEx.Configuration.ConfigEntry<float> entry, float vanilla)
        {
            if (!DamageTuning.ValidHealth(vanilla))
                return;

            DefaultField?.SetValue(entry, vanilla);
            // Runs after the default is set, so an invalid stored value such as 0 is replaced by
            // the vanilla value.
            if (!DamageTuning.ValidHealth(entry.Value))
                entry.Value = vanilla;
        }
    }
}
