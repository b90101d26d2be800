/*
 * Defines four stat categories, numbered implicitly from zero in declaration order.
 */
namespace ModernStatsHUD.Stats
{
    public enum StatCategory
    {
        /// <summary>
        /// As the zero value, an unset category defaults to Vitality.
        /// </summary>
        Vitality,
        Weapon,
        Mobility,
        Modded
    }
}
