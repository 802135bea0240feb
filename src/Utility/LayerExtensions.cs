/*
 * Assigns a layer to a GameObject and, depth first, to every descendant, inactive ones included.
 */
using UnityEngine;

namespace Telbenix.Utility
{
    public static class LayerExtensions
    {
        public static void ConvertLayerRecursively(this GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            
            foreach (Transform transform in gameObject.transform)
            {
                ConvertLayerRecursively(transform.gameObject, layer);
            }
        }
    }
}
