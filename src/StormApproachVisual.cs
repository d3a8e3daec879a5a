/*
 * Holds display values for an approaching storm front; the shared Inactive instance leaves every
 * field at its default, so Active is false.
 */
using UnityEngine;

namespace TheFloods
{
    internal sealed class StormApproachVisual
    {
        internal static readonly StormApproachVisual Inactive = new StormApproachVisual();

        internal bool Active;
        internal Vector3 FrontDirection;
        internal float FrontProgress;
        internal float OverheadStrength;
        internal float WallStrength;
        internal float WindStrength;
        internal float SurgeMeters;
        internal long Seed;
    }
}
