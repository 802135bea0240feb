/*
 * Copies the alpha-tint settings from the inspector onto the material exposed by the sibling
 * ClientMaterialEffect. On enable, or when a property setter runs, Initialize creates per-frame
 * streams for the enable flag, fade, colour and minimum alpha. Each stream passes a value on only
 * when it changes and writes it to RuntimeMaterial. One disposable owns all four streams and is
 * torn down in OnDisable. The keyword toggle is applied only while playing. The numeric and colour
 * values are also applied in the editor.
 */
using System;
using System.Diagnostics;
using R3;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;

namespace Telbenix.Client
{
    [AddComponentMenu("@Miterix/Material Effects/@Properties/Alpha Tint")]
    [ExecuteAlways]
    [RequireComponent(typeof(ClientMaterialEffect))]
    public class Color_AlphaTint : SerializedMonoBehaviour
    {
        [SerializeField]
        protected bool _alphaTint_Enable = false;
        
        /// <summary>
        /// Plain colour, unlike add colour's HDR field, so components stay within the normal picker
        /// range.
        /// </summary>
        [SerializeField]
        protected Color _alphaTint_Color;
        
        [SerializeField]
        [Range(0, 1)]
        protected float _alphaTint_Fade = 1.0f;
        
        /// <summary>
        /// Passed to the shader as is; what counts as visible alpha is decided there.
        /// </summary>
        [SerializeField]
        [Range(0, 1)]
        protected float _alphaTint_MinAlpha = 0.02f;
        
        /// <summary>
        /// Variant keyword for alpha tint, paired with the float property of the same base name.
        /// </summary>
        private readonly static string ALPHA_TINT_ENABLE_ON = "_ENABLEALPHATINT_ON";
        
        private readonly static int ALPHA_TINT_ENABLE_ID = Shader.PropertyToID("_EnableAlphaTint");
        
        private readonly static int ALPHA_TINT_FADE_ID = Shader.PropertyToID("_AlphaTintFade");
        
        private readonly static int ALPHA_TINT_COLOR_ID = Shader.PropertyToID("_AlphaTintColor");
        
        private readonly static int ALPHA_TINT_MINALPHA_ID = Shader.PropertyToID("_AlphaTintMinAlpha");
        
        private SafeCompositeDisposable _safeCompositeDisposable;

        private ClientMaterialEffect _clientMaterialEffect;
        
        /// <summary>
        /// Initialize runs before the field changes so a call made while disabled still creates the
        /// streams; the material picks the value up on the next frame.
        /// </summary>
        public bool IsOn { get { return _alphaTint_Enable; } set { Initialize(); _alphaTint_Enable = value; } }
        
        public float AlphaTintFade { get { return _alphaTint_Fade; } set { Initialize(); _alphaTint_Fade = value; } }
        
        /// <summary>
        /// Compiled only in editor builds; throws when the source asset does not have the
        /// alpha-tint keyword enabled.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void ASSET_ENABLE()
        {
            if (_clientMaterialEffect != null)
            {
                if (!_clientMaterialEffect.IsOriginalMaterialKeywordEnabled(ALPHA_TINT_ENABLE_ON))
                {
                    throw new Exception("alpha tint is not enabled.");
                }
            }
        }
        
        private void Initialize()
        {
            // A live disposable means the streams already exist, so repeated setter calls do not
            // subscribe twice.
            if (_safeCompositeDisposable != null) return;
            
            _clientMaterialEffect = GetComponent<ClientMaterialEffect>();
            
            if (_clientMaterialEffect == null)
            {
                throw new Exception("client material effect is not found.");
            }
            
            // The first emission of each stream always passes the distinct filter, so all four
            // properties are written shortly after enabling.
            _safeCompositeDisposable = new SafeCompositeDisposable	
            {
                // enable
                Observable.EveryUpdate().Select(_ => _alphaTint_Enable).DistinctUntilChanged().Subscribe(_value =>
                {
                    // Leaves the keyword as stored on the asset in edit mode, where
                    // RuntimeMaterial is the shared source material.
                    if (Application.isPlaying == false) return;
                    
                    // Skips the write when the effect component is gone or its setup failed and
                    // left no runtime material.
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
                    
                    if (_value)
                    {
                        _clientMaterialEffect.RuntimeMaterial.EnableKeyword(ALPHA_TINT_ENABLE_ON);
                        _clientMaterialEffect.RuntimeMaterial.SetFloat(ALPHA_TINT_ENABLE_ID, 1.0f);
                    }
                    else
                    {
                        _clientMaterialEffect.RuntimeMaterial.DisableKeyword(ALPHA_TINT_ENABLE_ON);
                        _clientMaterialEffect.RuntimeMaterial.SetFloat(ALPHA_TINT_ENABLE_ID, 0.0f);
                    }
                }),
                
                // fade
                Observable.EveryUpdate().Select(_ => _alphaTint_Fade).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ALPHA_TINT_FADE_ID, _value);
                }),

                // color
                Observable.EveryUpdate().Select(_ => _alphaTint_Color).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetColor(ALPHA_TINT_COLOR_ID, _value);
                }),

                // min alpha
                Observable.EveryUpdate().Select(_ => _alphaTint_MinAlpha).DistinctUntilChanged().Subscribe(_value =>
                {
                    if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;

                    _clientMaterialEffect.RuntimeMaterial.SetFloat(ALPHA_TINT_MINALPHA_ID, _value);
                }),
            };
            
            // Binds disposal to this component's destruction as well as to OnDisable.
            _safeCompositeDisposable.AddTo(this);
        }
        
        private void OnEnable()
        {
            Initialize();
        }
        
        private void OnDisable()
        {
            // Clearing the disposable re-arms Initialize for the next enable.
            _safeCompositeDisposable?.Dispose();
            _safeCompositeDisposable = null;
            _clientMaterialEffect = null;
        }
    }
}
