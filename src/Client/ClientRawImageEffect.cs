/*
 * Gives a RawImage its own instance of the source material while playing, or the shared source
 * material in the editor, and writes the RectTransform size into the material's rect width and
 * height properties. A single lazy Initialize, triggered by Awake, the RuntimeMaterial getter or
 * SetTexture, checks the material and sets everything up. After that, Update rewrites the size
 * when the serialized flag is on and the size differs from the last one written. On destroy, the
 * play-mode instance is destroyed and the source material is reassigned.
 */
using System;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Client
{
    [AddComponentMenu("@Miterix/Material Effects/Raw Image Effect")]
    [RequireComponent(typeof(RawImage))]
    public class ClientRawImageEffect : ClientMaterialEffect
    {
        /// <summary>
        /// Enables per-frame size tracking; without it the rect properties keep the size seen at
        /// initialization.
        /// </summary>
        [OdinSerialize]
        private readonly bool _updateChanges;
        
        /// <summary>
        /// Raised before any check, so a throwing check is never retried on later calls.
        /// </summary>
        private bool _initialized;
        
        private RawImage _rawImage;
        
        private RectTransform _rectTransform;
        
        private int _rectWidthID;
        
        private int _rectHeightID;
        
        /// <summary>
        /// Cached size from the last write, used to detect a size change cheaply.
        /// </summary>
        private Vector2 _lastSizeDelta;
        
        public override Material RuntimeMaterial
        {
            get
            {
                Initialize();

                return _runtimeMaterial;
            }
        }
        
        public void SetTexture(Texture2D texture)
        {
            Initialize();
            
            _rawImage.texture = texture;
            // With no texture the raw image becomes fully transparent rather than drawing a blank
            // quad; with one, white keeps its colours unchanged.
            _rawImage.color = (texture == null) ? Color.clear : Color.white;
        }
        
        private void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            
            if (_originalMaterial == null)
            {
                throw new Exception("original material is not found.");
            }
            
            if (!_originalMaterial.shader.name.StartsWith("Sprite Shaders Ultimate/"))
            {
                throw new Exception("sprite shaders ultimate only is supported.\n[current shader : " + _originalMaterial.shader.name + "]");
            }
            
            _rawImage = GetComponent<RawImage>();
            
            if (Application.isPlaying == true)
            {
                Material newMaterial = Instantiate(_originalMaterial);

                _rawImage.material = newMaterial;
                // Reads back the material the graphic renders with, so property writes reach what
                // is drawn even when a modifier replaces the assigned material.
                _runtimeMaterial = _rawImage.materialForRendering;
            }
            else
            {
                _rawImage.material = _originalMaterial;
                _runtimeMaterial = _originalMaterial;
            }

            _rectTransform = GetComponent<RectTransform>();
            _rectWidthID = Shader.PropertyToID("_RectWidth");
            _rectHeightID = Shader.PropertyToID("_RectHeight");
            
            RefreshMaterial();
        }
        
        private void RefreshMaterial()
        {
            // The size is recorded before the writes, so the next Update compares against exactly
            // the values sent to the shader.
            _lastSizeDelta = _rectTransform.sizeDelta;

            _runtimeMaterial.SetFloat(_rectWidthID, _lastSizeDelta.x);
            _runtimeMaterial.SetFloat(_rectHeightID, _lastSizeDelta.y);
        }
        
        private void Awake()
        {
            Initialize();
        }
        
        private void Update()
        {
            // This guard covers a failed Initialize, which leaves _rectTransform null while
            // _initialized is already true.
            if (_initialized == false || _rectTransform == null) return;
            
            if (_updateChanges)
            {
                if (_lastSizeDelta != _rectTransform.sizeDelta)
                {
                    RefreshMaterial();
                }
            }
        }
        
        private void OnDestroy()
        {
            if (Application.isPlaying == true)
            {
                if (_runtimeMaterial != null)
                {
                    // Destroys only the play-mode copy, which the raw image holds. Under a mask the
                    // runtime material is the mask's pooled stencil material, which is not ours.
                    DestroyImmediate(_rawImage.material);
                    
                    _runtimeMaterial = null;
                }
                
                if (_rawImage != null)
                {
                    _rawImage.material = _originalMaterial;
                }
            }
            else
            {
                _runtimeMaterial = null;
                
                if (_rawImage != null)
                {
                    // In edit mode the source asset was assigned directly, so nothing is destroyed
                    // and only the reference is restored.
                    _rawImage.material = _originalMaterial;
                }
            }
        }
    }
}
