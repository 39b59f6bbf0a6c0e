namespace MagicStaffTweaker.Core
{
    /// <summary>A vanilla staff: its prefab name, and the display name that is its config section.</summary>
    public sealed class StaffDefinition
    {
        public StaffDefinition(string prefab, string displayName, StaffMagicType magicType)
        {
            Prefab = prefab;
            DisplayName = displayName;
            MagicType = magicType;
        }

        public string Prefab { get; }
        public string DisplayName { get; }
        public StaffMagicType MagicType { get; }
    }
}
