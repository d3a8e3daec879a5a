/*
 * Describes one lightning strike (position, damage, direct-hit flag, target id, ignite value and
 * seed). Serialize turns it into eight pipe-separated fields, and TryDeserialize rebuilds it.
 * Numbers use the invariant culture and round-trip format, so a payload read back matches the one
 * written.
 */
using System.Globalization;
using UnityEngine;

namespace TheFloods
{
    internal sealed class LightningStrikePayload
    {
        internal Vector3 Position;
        internal float Damage;
        internal bool IsDirectHit;
        internal long TargetPlayerId;
        internal int Ignite;
        internal long Seed;

        /// <summary>
        /// The order here fixes the indexes TryDeserialize reads: x, y, z, damage, direct-hit flag,
        /// target id, ignite and seed.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|", new[]
            {
                Position.x.ToString("R", CultureInfo.InvariantCulture),
                Position.y.ToString("R", CultureInfo.InvariantCulture),
                Position.z.ToString("R", CultureInfo.InvariantCulture),
                Damage.ToString("R", CultureInfo.InvariantCulture),
                IsDirectHit ? "1" : "0",
                TargetPlayerId.ToString(CultureInfo.InvariantCulture),
                Ignite.ToString(CultureInfo.InvariantCulture),
                Seed.ToString(CultureInfo.InvariantCulture)
            });
        }

        internal static bool TryDeserialize(string data, out LightningStrikePayload payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }
            var parts = data.Split('|');
            // Exactly eight fields are required, since there is no shorter layout to fall back to.
            if (parts.Length != 8)
            {
                return false;
            }
            // A field that fails to parse throws, and the catch resets payload to null and returns
            // false; IsDirectHit is true only for the literal "1".
            try
            {
                payload = new LightningStrikePayload
                {
                    Position = new Vector3(
                        float.Parse(parts[0], CultureInfo.InvariantCulture),
                        float.Parse(parts[1], CultureInfo.InvariantCulture),
                        float.Parse(parts[2], CultureInfo.InvariantCulture)),
                    Damage = float.Parse(parts[3], CultureInfo.InvariantCulture),
                    IsDirectHit = parts[4] == "1",
                    TargetPlayerId = long.Parse(parts[5], CultureInfo.InvariantCulture),
                    Ignite = int.Parse(parts[6], CultureInfo.InvariantCulture),
                    Seed = long.Parse(parts[7], CultureInfo.InvariantCulture)
                };
                return true;
            }
            catch
            {
                payload = null;
                return false;
            }
        }
    }
}
