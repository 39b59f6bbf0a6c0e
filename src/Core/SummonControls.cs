namespace MagicStaffTweaker.Core
{
    public static class SummonControls
    {
        /// <summary>
        /// Called before SpawnAbility.Setup, so this instance spawns summonsPerCast creatures per
        /// cast. With overrideLimit its own cap on active summons is lifted (0 means no cap).
        /// </summary>
        public static void ApplyToInstance(SpawnAbility spawnAbility, int summonsPerCast, bool overrideLimit)
        {
            spawnAbility.m_minToSpawn = summonsPerCast;
            spawnAbility.m_maxToSpawn = summonsPerCast;
            if (overrideLimit) spawnAbility.m_maxSpawned = 0;
        }
    }
}
