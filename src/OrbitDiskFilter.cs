using System;
using System.Collections.Generic;
using UnityEngine;

namespace StarSystemExplorer
{
    /// <summary>
    /// Hides the broad orbit disks of the star map while it is open: renderers on objects whose
    /// name contains "orbit", except LineRenderers, which draw the thin orbit lines. It remembers
    /// what it disabled and re-enables exactly those renderers.
    /// </summary>
    public sealed class OrbitDiskFilter
    {
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        /// <summary>
        /// Runs every frame. While the map is open and hide is set, every enabled disk under the
        /// map is disabled, including ones that other mods add later; otherwise the disks are
        /// restored.
        /// </summary>
        public void Update(UIStarmap starmap, bool hide)
        {
            if (starmap == null || !starmap.active || !hide)
            {
                Restore();
                return;
            }

            foreach (Renderer renderer in starmap.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is LineRenderer || !renderer.enabled) continue;
                if (renderer.gameObject.name.IndexOf("orbit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                renderer.enabled = false;
                hiddenRenderers.Add(renderer);
            }
        }

        /// <summary>
        /// Re-enables the renderers this filter disabled, skipping any destroyed since.
        /// </summary>
        public void Restore()
        {
            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer != null) renderer.enabled = true;
            }

            hiddenRenderers.Clear();
        }
    }
}
