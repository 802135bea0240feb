/*
 * Gives a SpriteRenderer its own instance of the source material while playing, or the shared
 * source material in the editor, and checks that material once on first use. Awake, the
 * RuntimeMaterial getter and SetSprite all run that lazy setup first. Unlike the UI variants, it
 * writes no size properties and has no per-frame update. OnDestroy destroys the play-mode instance
 * and puts the source material back.
 */
using System;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace Telbenix.Client
{
    [AddComponentMenu("@Miterix/Material Effects/Sprite Effect")]
    public class ClientSpriteEffect : ClientMaterialEffect
    {
        private bool _initialized;
        
        private SpriteRenderer _spriteRenderer;
        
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
            
            _spriteRenderer.sprite = sprite;
        }
        
        private void Initialize()
        {
            if (_initialized) return;
            // Marked before the checks, so a material that fails them is not checked again and
            // RuntimeMaterial stays null.
            _initialized = true;
            
            if (_originalMaterial == null)
            {
                throw new Exception("original material is not found.");
            }
            
            if (!_originalMaterial.shader.name.StartsWith("Sprite Shaders Ultimate/"))
            {
                throw new Exception("sprite shaders ultimate only is supported.\n[current shader : " + _originalMaterial.shader.name + "]");
            }
            
            // Is null if the GameObject has no SpriteRenderer; later calls then fail on this
            // reference.
            _spriteRenderer = GetComponent<SpriteRenderer>();
            
            if (Application.isPlaying == true)
            {
                Material newMaterial = Instantiate(_originalMaterial);

                _spriteRenderer.material = newMaterial;
                // The instance itself is kept, which is the same object OnDestroy destroys.
                _runtimeMaterial = newMaterial;
            }
            else
            {
                _spriteRenderer.material = _originalMaterial;
                _runtimeMaterial = _originalMaterial;
            }
        }
        
        private void Awake()
        {
            Initialize();
        }
        
        private void OnDestroy()
        {
            if (Application.isPlaying == true)
            {
                if (_runtimeMaterial != null)
                {
                    DestroyImmediate(_runtimeMaterial);
                    
                    _runtimeMaterial = null;
                }
                
                if (_spriteRenderer != null)
                {
                    // Reassigned after destruction so the renderer is left holding the shared
                    // asset.
                    _spriteRenderer.material = _originalMaterial;
                }
            }
            else
            {
                _runtimeMaterial = null;
                
                if (_spriteRenderer != null)
                {
                    _spriteRenderer.material = _originalMaterial;
                }
            }
        }
    }
}
