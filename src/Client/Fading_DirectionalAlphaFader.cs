/*
 * Drives a directional alpha fade on the material held by the sibling ClientMaterialEffect.
 * Initialize resolves that component and builds one per-frame poll for each of the seven
 * serialized fields. Each poll uses DistinctUntilChanged, so the material is written on the first
 * frame and afterwards only when that field changes. Property setters and OnEnable call
 * Initialize, which does nothing once subscriptions exist. OnDisable disposes them, so a later
 * enable resends all current values.
 */
using System;
using Sirenix.OdinInspector;
using UnityEngine;
using R3;
using Telbenix.Utility;

namespace Telbenix.Client
{
   [ExecuteAlways]
   [AddComponentMenu("@Miterix/Material Effects/@Properties/DirectionalAlphaFader")]
   [RequireComponent(typeof(ClientMaterialEffect))]
   public class Fading_DirectionalAlphaFader : SerializedMonoBehaviour
   {
      [SerializeField]
      protected bool _directionalAlphaFade_Enable = false;
      [SerializeField]
      protected float _directionalAlphaFade_Fade = 0;
      [SerializeField]
      protected float _directionalAlphaFade_Width = .2f;
      /// <summary>
      /// Range applies only to the inspector; the DirectionalAlphaFadeRotation setter stores any
      /// float.
      /// </summary>
      [SerializeField, Range(0, 360)]
      protected float _directionalAlphaFade_Rotation = 0;
      /// <summary>
      /// This is sent with SetVector, so the pair becomes a Vector4 with z and w set to 0; for
      /// example, (.3, .3) arrives as (.3, .3, 0, 0).
      /// </summary>
      [SerializeField]
      protected Vector2 _directionalAlphaFade_NoiseScale = new(.3f, .3f);
      [SerializeField]
      protected float _directionalAlphaFade_NoiseFactor = .2f;
      /// <summary>
      /// Stored as a bool but sent to the shader as a float: 1 when true and 0 when false.
      /// </summary>
      [SerializeField]
      protected bool _directionalAlphaFade_Invert = false;
      /// <summary>
      /// Only the enable toggle uses a keyword. Unlike the shine and saturation components, no
      /// enable float property is written for it.
      /// </summary>
      static readonly string DIRECTIONAL_ALPHA_FADE_ENABLE_ON = "_ENABLEDIRECTIONALALPHAFADE_ON";
      static readonly int DIRECTIONAL_ALPHA_FADE_FADE_ID = Shader.PropertyToID("_DirectionalAlphaFadeFade");
      static readonly int DIRECTIONAL_ALPHA_FADE_ROTATION_ID = Shader.PropertyToID("_DirectionalAlphaFadeRotation");
      static readonly int DIRECTIONAL_ALPHA_FADE_WIDTH_ID = Shader.PropertyToID("_DirectionalAlphaFadeWidth");
      static readonly int DIRECTIONAL_ALPHA_FADE_NOISE_SCALE_ID = Shader.PropertyToID("_DirectionalAlphaFadeNoiseScale");
      static readonly int DIRECTIONAL_ALPHA_FADE_NOISE_FACTOR_ID = Shader.PropertyToID("_DirectionalAlphaFadeNoiseFactor");
      static readonly int DIRECTIONAL_ALPHA_FADE_INVERT_ID = Shader.PropertyToID("_DirectionalAlphaFadeInvert");

      /// <summary>
      /// This is non-null exactly while the polls are live, which Initialize treats as already
      /// initialized.
      /// </summary>
      SafeCompositeDisposable _safeCompositeDisposable = null;
      ClientMaterialEffect _clientMaterialEffect = null;
      /// <summary>
      /// Each setter runs Initialize before storing, so a value assigned before OnEnable still
      /// reaches the material on the next frame's poll.
      /// </summary>
      public bool IsOn { get { return _directionalAlphaFade_Enable; } set { this.Initialize(); _directionalAlphaFade_Enable = value; } }
      public float DirectionalAlphaFadeFade { get { return _directionalAlphaFade_Fade; } set { this.Initialize(); _directionalAlphaFade_Fade = value; } }
      public float DirectionalAlphaFadeRotation { get { return _directionalAlphaFade_Rotation; } set { this.Initialize(); _directionalAlphaFade_Rotation = value; } }
      public float DirectionalAlphaFadeWidth { get { return _directionalAlphaFade_Width; } set { this.Initialize(); _directionalAlphaFade_Width = value; } }
      public Vector2 DirectionalAlphaFadeNoiseScale { get { return _directionalAlphaFade_NoiseScale; } set { this.Initialize(); _directionalAlphaFade_NoiseScale = value; } }
      public float DirectionalAlphaFadeNoiseFactor { get { return _directionalAlphaFade_NoiseFactor; } set { this.Initialize(); _directionalAlphaFade_NoiseFactor = value; } }
      public bool DirectionalAlphaFadeInvert { get { return _directionalAlphaFade_Invert; } set { this.Initialize(); _directionalAlphaFade_Invert = value; } }

      /// <summary>
      /// This check throws unless the source material already has the directional alpha fade
      /// keyword enabled; calls to it are removed when UNITY_EDITOR is not defined.
      /// </summary>
      [System.Diagnostics.Conditional("UNITY_EDITOR")]
      void ASSET_ENABLE()
      {
         if (_clientMaterialEffect != null)
         {
            if (false == _clientMaterialEffect.IsOriginalMaterialKeywordEnabled(DIRECTIONAL_ALPHA_FADE_ENABLE_ON))
            {
               throw new System.Exception("directional alpha fade is not enabled.");
            }
         }
      }

      void Initialize()
      {
         if (null != _safeCompositeDisposable)
         {
            return;
         }
         _clientMaterialEffect = this.GetComponent<ClientMaterialEffect>();
         if (_clientMaterialEffect == null)
         {
            // Throwing here leaves _safeCompositeDisposable null, so a later setter or OnEnable
            // retries the lookup.
            throw new Exception("client material effect is not found.");
         }

         _safeCompositeDisposable = new SafeCompositeDisposable
         {
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_Enable).DistinctUntilChanged().Subscribe(_value =>
            {
               // A change seen while RuntimeMaterial is null is lost, because DistinctUntilChanged
               // will not resend it until the field changes again.
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               if (_value)
               {
                  _clientMaterialEffect.RuntimeMaterial.EnableKeyword(DIRECTIONAL_ALPHA_FADE_ENABLE_ON);
               }
               else
               {
                  _clientMaterialEffect.RuntimeMaterial.DisableKeyword(DIRECTIONAL_ALPHA_FADE_ENABLE_ON);
               }
            }),

            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_Fade).DistinctUntilChanged().Subscribe(_value =>
            {
               // Fade, width, noise factor and the other floats are not clamped, so any value set
               // through the properties reaches the shader as is.
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(DIRECTIONAL_ALPHA_FADE_FADE_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_Rotation).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(DIRECTIONAL_ALPHA_FADE_ROTATION_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_Width).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(DIRECTIONAL_ALPHA_FADE_WIDTH_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_NoiseScale).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetVector(DIRECTIONAL_ALPHA_FADE_NOISE_SCALE_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_NoiseFactor).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(DIRECTIONAL_ALPHA_FADE_NOISE_FACTOR_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _directionalAlphaFade_Invert).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(DIRECTIONAL_ALPHA_FADE_INVERT_ID, _value ? 1 : 0);
            }),
         };
         // AddTo ties disposal to this component's destruction as well as to OnDisable.
         _safeCompositeDisposable.AddTo(this);
      }

      void OnEnable()
      {
         this.Initialize();
      }
      void OnDisable()
      {
         // Dropping the reference and the disposable makes the next OnEnable look up
         // ClientMaterialEffect again and resend every field.
         _safeCompositeDisposable?.Dispose(); _safeCompositeDisposable = null;
         _clientMaterialEffect = null;
      }
   }
}
