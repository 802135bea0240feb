// Stand-in for the UIThemes package's Theme asset: a set of named variations (light, dark, ...) of which one is
// active. Only the variation switch is modelled; no colors or styles are applied.
using System.Collections.Generic;
using UnityEngine;

namespace UIThemes
{
    public class Theme : ScriptableObject
    {
        [SerializeField] List<string> _variations = new();
        [SerializeField] string _activeVariation;

        /// <summary>Names of the theme's variations, as the asset defines them; the first one is active until another is chosen.</summary>
        public List<string> Variations => _variations;

        public void AddVariation(string name)
        {
            if (!_variations.Contains(name)) _variations.Add(name);
        }

        public string ActiveVariation => _activeVariation ?? (_variations.Count > 0 ? _variations[0] : null);

        /// <summary>Makes the named variation active; a name the theme does not have is logged and changes nothing.</summary>
        public void SetActiveVariation(string name)
        {
            if (!_variations.Contains(name))
            {
                Debug.LogWarning($"Theme \"{this.name}\" has no variation \"{name}\".");
                return;
            }
            _activeVariation = name;
        }
    }
}
