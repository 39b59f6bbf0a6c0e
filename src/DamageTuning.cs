/*
 * Checks tuning values. SpellFactor applies a modifier to a base of 1, health must be positive and
 * finite, and cooldown must be non-negative and finite.
 */
using MagicStaffTweaker.Core;

namespace MagicStaffTweaker
{
    /// <summary>Pure tuning math.</summary>
    public static class DamageTuning
    {
        public static float SpellFactor(ModifierMode mode, float value)
        {
            float result = Modifier.Apply(1f, mode, value);
            // A NaN, infinite or negative factor falls back to 1, so damage is not scaled.
            return float.IsNaN(result) || float.IsInfinity(result) || result < 0f ? 1f : result;
        }

        public static bool ValidHealth(float value)
        {
            return value > 0f && !float.IsInfinity(value);
        }

        public static bool ValidCooldown(float value)
        {
            return value >= 0f && !float.IsInfinity(value);
        }
    }
}
