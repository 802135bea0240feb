/*
 * Base for components that hold a serialized source material and expose the material used at
 * runtime; each subclass decides when and how that runtime material is created.
 */
using System;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace Telbenix.Client
{
    public abstract class ClientMaterialEffect : SerializedMonoBehaviour
    {
        [OdinSerialize]
        protected readonly Material _originalMaterial;
        
        protected Material _runtimeMaterial;
        
        public abstract Material RuntimeMaterial { get; }
        
        /// <summary>
        /// Reads the shared source asset, not the runtime copy, and throws when none is assigned.
        /// </summary>
        public bool IsOriginalMaterialKeywordEnabled(string keyword)
        {
            if (_originalMaterial == null)
            {
                throw new Exception("original material is not found.");
            }

            return _originalMaterial.IsKeywordEnabled(keyword);
        }
    }
}
