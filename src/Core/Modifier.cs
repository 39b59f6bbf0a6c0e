using System;

namespace MagicStaffTweaker.Core
{
    public static class Modifier
    {
        /// <summary>
        /// Vanilla gives the vanilla figure and SetValue the setting's number. Add is the mode of
        /// the "Multiplier" keys, whose neutral number is 1: the number scales the vanilla figure.
        /// </summary>
        public static float Apply(float vanilla, ModifierMode mode, float value)
        {
            if (mode == ModifierMode.SetValue) return value;
            return mode == ModifierMode.Add ? vanilla * value : vanilla;
        }

        /// <summary>The same rules for whole numbers; a scaled figure is rounded.</summary>
        public static int Apply(int vanilla, ModifierMode mode, int value)
        {
            return (int)MathF.Round(Apply((float)vanilla, mode, (float)value));
        }
    }
}
