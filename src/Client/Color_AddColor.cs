/*
 * Copies the add-colour settings from the inspector onto the material exposed by the sibling
 * ClientMaterialEffect. Initialize runs on enable and from the property setters. It builds one
 * per-frame stream per field, emitting only when that field's value changes and writing it to
 * RuntimeMaterial. All streams share one disposable. OnDisable disposes and clears it, so the next
 * enable builds them again. The enable keyword is switched only in play mode. The other values are
 * written in edit mode too, because the component also runs in the editor.
 */
using System;
using System.Diagnostics;
using R3;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;

namespace Telbenix.Client
{
    [AddComponentMenu("@Miterix/Material Effects/@Properties/Add Color")]
    [ExecuteAlways]
    [RequireComponent(typeof(ClientMaterialEffect))]
    public class Color_AddColor : SerializedMonoBehaviour
    {
        [SerializeField]
        protected bool _addColor_Enable = false;
        
        /// <summary>
        /// HDR colour, so components above 1 are allowed for glow-like additive results.
        /// </summary>
        [SerializeField]
        [ColorUsage(true, true)]
        protected Color _addColor_Color;
        
        [SerializeField]
        [Range(0, 1)]
        protected float _addColor_Fade = 1.0f;
        
        /// <summary>
        /// No range attribute, so any float reaches the shader unclamped.
        /// </summary>
        [SerializeField]
        protected float _addColor_Contrast = 0.5f;
        
        [SerializeField]
        protected bool _addColor_ContrastToggle = false;
        
        [SerializeField]
        protected bool _addColor_MaskToggle = false;
        
        /// <summary>
        /// Shader keyword selecting the variant with add colour compiled in; the float property
        /// with the matching name is set alongside it.
        /// </summary>
        private readonly static string ADD_COLOR_ENABLE_ON = "_ENABLEADDCOLOR_ON";
        
        private readonly static int ADD_COLOR_ENABLE_ID = Shader.PropertyToID("_EnableAddColor");
        
        private readonly static int ADD_COLOR_FADE_ID = Shader.PropertyToID("_AddColorFade");
        
        private readonly static int ADD_COLOR_COLOR_ID = Shader.PropertyToID("_AddColorColor");

        private readonly static int ADD_COLOR_CONTRAST_TOGGLE_ID = Shader.PropertyToID("_AddColorContrastToggle");
        
        private readonly static int ADD_COLOR_CONTRAST_ID = Shader.PropertyToID("_AddColorContrast");

        private readonly static int ADD_COLOR_MASK_TOGGLE_ID = Shader.PropertyToID("_AddColorMaskToggle");
        
        private SafeCompositeDisposable _safeCompositeDisposable;

        private ClientMaterialEffect _clientMaterialEffect;
        
        /// <summary>
        /// Setters call Initialize first so the streams exist; the new value reaches the material
        /// on the next per-frame poll, not immediately.
        /// </summary>
        public bool IsOn { get { return _addColor_Enable; } set { Initialize(); _addColor_Enable = value; } }
        
        public float AddColorFade { get { return _addColor_Fade; } set { Initialize(); _addColor_Fade = value; } }
        
        /// <summary>
        /// Editor-only check, removed from player builds by the Conditional attribute, that the
        /// source asset already has the add-colour keyword enabled.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void ASSET_ENABLE()
        {
            if (_clientMaterialEffect != null)
            {
                if (!_clientMaterialEffect.IsOriginalMaterialKeywordEnabled(ADD_COLOR_ENABLE_ON))
                {
                    throw new Exception("add color is not enabled.");
                }
            }
        }
        
        private void Initialize()
        {
            // The disposable also serves as the initialized flag: non-null means the subscriptions
            // are live.
            if (_safeCompositeDisposable != null) return;
            
            _clientMaterialEffect = GetComponent<ClientMaterialEffect>();
            
            if (_clientMaterialEffect == null)
            {
                throw new Exception("client material effect is not found.");
            }
            
            // Each stream lets its first value through, so every property is written once after
            // subscribing, defaults included, and afterwards only on change.
            _safeCompositeDisposable = new SafeCompositeDisposable	
            {
                // enable
                Observable.EveryUpdate().Select(_ => _addColor_Enable).DistinctUntilChanged().Subscribe(_value =>
                {
                    // In edit mode RuntimeMaterial is the shared asset, and this branch leaves
                    // that asset's keyword state untouched.
                    if (Application.isPlaying == false) return;
                    
                    // Reading RuntimeMaterial can start the effect's own lazy setup; a failed
                    // setup leaves it null and the write is skipped.
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
                    
                    if (_value)
                    {
                        _clientMaterialEffect.RuntimeMaterial.EnableKeyword(ADD_COLOR_ENABLE_ON);
                        // Keyword and float are set together so the compiled variant and the
                        // toggle property agree.
                        _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_ENABLE_ID, 1.0f);
                    }
                    else
                    {
                        _clientMaterialEffect.RuntimeMaterial.DisableKeyword(ADD_COLOR_ENABLE_ON);
                        _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_ENABLE_ID, 0.0f);
                    }
                }),
                
                // fade
                Observable.EveryUpdate().Select(_ => _addColor_Fade).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_FADE_ID, _value);
                }),

                // color
                Observable.EveryUpdate().Select(_ => _addColor_Color).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetColor(ADD_COLOR_COLOR_ID, _value);
                }),

                // contrast (toggle)
                Observable.EveryUpdate().Select(_ => _addColor_ContrastToggle).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    // Boolean fields become 1 or 0 for the shader's toggle floats.
                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_CONTRAST_TOGGLE_ID, _value == true ? 1.0f : 0.0f);
                }),

                // contrast
                Observable.EveryUpdate().Select(_ => _addColor_Contrast).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_CONTRAST_ID, _value);
                }),

                // mask (toggle)
                Observable.EveryUpdate().Select(_ => _addColor_MaskToggle).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ADD_COLOR_MASK_TOGGLE_ID, _value == true ? 1.0f : 0.0f);
                }),
            };
            
            // Also disposes the subscriptions when the component is destroyed, in addition to
            // OnDisable.
            _safeCompositeDisposable.AddTo(this);
        }
        
        private void OnEnable()
        {
            Initialize();
        }
        
        private void OnDisable()
        {
            // Dropping both references lets a later OnEnable or setter rebuild the streams against
            // whichever effect component is present then.
            _safeCompositeDisposable?.Dispose();
            _safeCompositeDisposable = null;
            _clientMaterialEffect = null;
        }
    }
}
