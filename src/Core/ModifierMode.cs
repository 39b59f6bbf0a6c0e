namespace MagicStaffTweaker.Core
{
    /// <summary>How a setting's number acts on the vanilla figure.</summary>
    public enum ModifierMode
    {
        Vanilla,
        SetValue,
        Add
    }
}
