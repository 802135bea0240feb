/*
 * Gives a UI Image its own copy of the source material in play mode, or the shared source material
 * in edit mode, and writes the RectTransform size into the material's rect width and height
 * properties. Initialize runs lazily and only once, from whichever of Awake, the RuntimeMaterial
 * getter or SetSprite comes first. It checks the material, assigns it, caches the property IDs and
 * writes the first size. Update writes the size again only when the serialized flag is on and
 * sizeDelta has changed. OnDestroy puts the source material back on the image.
 */
using System;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Client
{
    [AddComponentMenu("@Miterix/Material Effects/Image Effect")]
    public class ClientImageEffect : ClientMaterialEffect
    {
        /// <summary>
        /// When true, Update compares sizeDelta every frame and rewrites the material on change;
        /// when false the size is written once, during initialization.
        /// </summary>
        [OdinSerialize]
        private readonly bool _updateChanges;
        
        /// <summary>
        /// Set before the checks run, so if a missing or unsupported material throws, the component
        /// still counts as initialized and later calls return without retrying.
        /// </summary>
        private bool _initialized;
        
        private Image _image;
        
        private RectTransform _rectTransform;
        
        private int _rectWidthID;
        
        private int _rectHeightID;
        
        /// <summary>
        /// Last size written to the material; Update compares against it to skip redundant writes.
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
        
        public void SetSprite(Sprite sprite)
        {
            Initialize();
            
            _image.sprite = sprite;
            // A clear colour hides the image when there is no sprite, and white leaves the
            // sprite's own colours untinted.
            _image.color = (sprite == null) ? Color.clear : Color.white;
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
            
            _image = GetComponent<Image>();
            
            if (Application.isPlaying == true)
            {
                Material newMaterial = Instantiate(_originalMaterial);

                _image.material = newMaterial;
                // The size properties go to the material actually drawn, which can differ from
                // newMaterial when another component modifies the graphic's material.
                _runtimeMaterial = _image.materialForRendering;
            }
            else
            {
                _image.material = _originalMaterial;
                _runtimeMaterial = _originalMaterial;
            }

            _rectTransform = GetComponent<RectTransform>();
            _rectWidthID = Shader.PropertyToID("_RectWidth");
            _rectHeightID = Shader.PropertyToID("_RectHeight");
            
            RefreshMaterial();
        }
        
        private void RefreshMaterial()
        {
            // With stretched anchors, sizeDelta is an offset from the parent rect rather than the
            // drawn size, and that offset is what gets written.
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
            // If Initialize threw before fetching the RectTransform, the flag is set but the
            // transform is null, so this guard stops every later update.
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
                    // Destroys only the play-mode copy, which the image holds. Under a mask the
                    // runtime material is the mask's pooled stencil material, which is not ours.
                    DestroyImmediate(_image.material);
                    
                    _runtimeMaterial = null;
                }
                
                if (_image != null)
                {
                    // Done after the copy is destroyed, so the image ends up referencing the
                    // shared asset and not a destroyed material.
                    _image.material = _originalMaterial;
                }
            }
            else
            {
                _runtimeMaterial = null;
                
                if (_image != null)
                {
                    _image.material = _originalMaterial;
                }
            }
        }
    }
}
