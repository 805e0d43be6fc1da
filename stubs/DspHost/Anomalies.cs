/*
 * Stand-in for the optional anomalies mod (com.planetaryanomalies.dsp): a plug-in class and its
 * AnomalyManager in one assembly, as the plug-in looks them up. The manager describes the planets
 * that the galaxy file gave it text for, and fails for a planet it does not know.
 */
using System.Collections.Generic;
using BepInEx;

namespace PlanetaryAnomalies
{
    [BepInPlugin("com.planetaryanomalies.dsp", "Planetary Anomalies", "1.0.0")]
    public sealed class AnomaliesPlugin : BaseUnityPlugin
    {
    }

    public static class AnomalyManager
    {
        /// <summary>
        /// Anomaly text by planet id, as the host example read it from the galaxy file.
        /// </summary>
        public static readonly Dictionary<int, string> Descriptions = new Dictionary<int, string>();

        public static string ShortDescribeForPlanet(int planetId)
        {
            return Descriptions[planetId];
        }
    }
}
