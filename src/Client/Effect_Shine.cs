/*
 * Drives a shine effect on the material held by the sibling ClientMaterialEffect, and also feeds
 * the shader a running time value. Initialize resolves that component and builds one per-frame
 * poll per serialized field. Each poll uses DistinctUntilChanged, so the material is written on
 * the first frame and afterwards only when that field changes. An extra unfiltered poll writes the
 * time counter every frame and then advances it. Property setters and ResetTime call Initialize
 * first, and OnEnable calls it too. OnDisable disposes every subscription and drops the component
 * reference.
 */
using System;
using Sirenix.OdinInspector;
using UnityEngine;
using R3;
using Telbenix.Utility;

namespace Telbenix.Client
{
   [ExecuteAlways]
   [AddComponentMenu("@Miterix/Material Effects/@Properties/Shine")]
   [RequireComponent(typeof(ClientMaterialEffect))]
   public class Effect_Shine : SerializedMonoBehaviour
   {
      [SerializeField]
      protected bool _shine_Enable = false;
      [SerializeField, Range(0f, 1f)]
      protected float _shine_Fade = 1f;
      /// <summary>
      /// This is an HDR color with alpha in the inspector. It is compared by value, so a change to
      /// any channel triggers a SetColor.
      /// </summary>
      [SerializeField, ColorUsage(true, true)]
      protected Color _shine_Color = Color.white;
      [SerializeField, Range(0f, 1f)]
      protected float _shine_Saturation = .5f;
      [SerializeField]
      protected float _shine_Contrast = 2f;
      [SerializeField]
      protected float _shine_Width = .1f;
      [SerializeField]
      protected float _shine_Speed = 5f;
      /// <summary>
      /// Range constrains only the inspector; fields without it, such as width and speed, accept
      /// any value.
      /// </summary>
      [SerializeField, Range(0, 360)]
      protected float _shine_Rotation = 30;
      [SerializeField]
      protected float _shine_Smooth = 1f;
      [SerializeField]
      protected float _shine_Frequency = 0.3f;
      /// <summary>
      /// Shader.PropertyToID runs once per type here, so the per-frame writes use cached integer
      /// IDs.
      /// </summary>
      static readonly string CUSTOM_TIME_ENABLE_ON = "_TOGGLECUSTOMTIME_ON";
      static readonly int CUSTOM_TIME_VALUE_ID = Shader.PropertyToID("_TimeValue");
      static readonly string SHINE_ENABLE_ON = "_ENABLESHINE_ON";
      static readonly int SHINE_ENABLE_ID = Shader.PropertyToID("_EnableShine");
      static readonly int SHINE_FADE_ID = Shader.PropertyToID("_ShineFade");
      static readonly int SHINE_COLOR_ID = Shader.PropertyToID("_ShineColor");
      static readonly int SHINE_SATURATION_ID = Shader.PropertyToID("_ShineSaturation");
      static readonly int SHINE_CONTRAST_ID = Shader.PropertyToID("_ShineContrast");
      static readonly int SHINE_WIDTH_ID = Shader.PropertyToID("_ShineWidth");
      static readonly int SHINE_SPEED_ID = Shader.PropertyToID("_ShineSpeed");
      static readonly int SHINE_ROTATION_ID = Shader.PropertyToID("_ShineRotation");
      static readonly int SHINE_SMOOTH_ID = Shader.PropertyToID("_ShineSmooth");
      static readonly int SHINE_FREQUENCY_ID = Shader.PropertyToID("_ShineFrequency");

      SafeCompositeDisposable _safeCompositeDisposable = null;
      ClientMaterialEffect _clientMaterialEffect = null;
      /// <summary>
      /// Accumulated seconds sent to _TimeValue. OnDisable does not reset it, so after re-enabling
      /// it continues from where it stopped; only ResetTime sets it back to zero.
      /// </summary>
      float _customTimeValue = 0f;
      public bool IsOn { get { return _shine_Enable; } set { this.Initialize(); _shine_Enable = value; } }
      public float ShineFade { get { return _shine_Fade; } set { this.Initialize(); _shine_Fade = value; } }
      public float ShineSpeed { get { return _shine_Speed; } set { this.Initialize(); _shine_Speed = value; } }
      public float ShineFrequency { get { return _shine_Frequency; } set { this.Initialize(); _shine_Frequency = value; } }
      /// <summary>
      /// Restarts the shader time at zero. The next frame writes 0 before adding that frame's
      /// delta.
      /// </summary>
      public void ResetTime()
      {
         this.Initialize();
         _customTimeValue = 0f;
      }

      /// <summary>
      /// This check throws, naming the object, unless the source material has both the custom time
      /// and shine keywords enabled; custom time is checked first. Calls to it are removed when
      /// UNITY_EDITOR is not defined.
      /// </summary>
      [System.Diagnostics.Conditional("UNITY_EDITOR")]
      void ASSET_ENABLE()
      {
         if (_clientMaterialEffect != null)
         {
            if (false == _clientMaterialEffect.IsOriginalMaterialKeywordEnabled(CUSTOM_TIME_ENABLE_ON))
            {
               throw new System.Exception($"custom time is not enabled.\n[game object name : {this.gameObject.name}]");
            }
            if (false == _clientMaterialEffect.IsOriginalMaterialKeywordEnabled(SHINE_ENABLE_ON))
            {
               throw new System.Exception($"shine is not enabled.\n[game object name : {this.gameObject.name}]");
            }
         }
      }

      void Initialize()
      {
         // The live disposable marks an initialized instance, so repeated calls from setters and
         // OnEnable do not stack duplicate subscriptions.
         if (null != _safeCompositeDisposable)
         {
            return;
         }
         _clientMaterialEffect = this.GetComponent<ClientMaterialEffect>();
         // A missing ClientMaterialEffect throws here and leaves _safeCompositeDisposable null, so
         // the next call tries again.
         if (_clientMaterialEffect == null)
         {
            throw new Exception("client material effect is not found.");
         }

         _safeCompositeDisposable = new SafeCompositeDisposable
         {
            Observable.EveryUpdate().Select(_ => _shine_Enable).DistinctUntilChanged().Subscribe(_value =>
            {
               // While RuntimeMaterial is null the change is dropped, and DistinctUntilChanged
               // will not resend it until the field changes again.
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               if (_value)
               {
                  _clientMaterialEffect.RuntimeMaterial.EnableKeyword(SHINE_ENABLE_ON);
                  // The keyword and the _EnableShine float are kept in step: the keyword is on
                  // with 1 and off with 0.
                  _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_ENABLE_ID, 1f);
               }
               else
               {
                  _clientMaterialEffect.RuntimeMaterial.DisableKeyword(SHINE_ENABLE_ON);
                  _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_ENABLE_ID, 0f);
               }
            }),

            Observable.EveryUpdate().Select(_ => _shine_Fade).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_FADE_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Color).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetColor(SHINE_COLOR_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Saturation).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_SATURATION_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Contrast).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_CONTRAST_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Width).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_WIDTH_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Speed).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_SPEED_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Rotation).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_ROTATION_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Smooth).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_SMOOTH_ID, _value);
            }),
            Observable.EveryUpdate().Select(_ => _shine_Frequency).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SHINE_FREQUENCY_ID, _value);
            }),

            Observable.EveryUpdate().Subscribe(_ =>
            {
               // This poll runs every frame with no change filtering. The guard returns before the
               // increment, so time stops advancing while RuntimeMaterial is missing.
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               // The value is written before deltaTime is added, so the shader sees the time up to
               // the previous frame. At 60 fps the first three writes are 0, about 0.0167 and
               // about 0.0333.
               _clientMaterialEffect.RuntimeMaterial.SetFloat(CUSTOM_TIME_VALUE_ID, _customTimeValue);
               _customTimeValue += UnityEngine.Time.deltaTime;
            }),
         };
         // AddTo also disposes the subscriptions when this component is destroyed, not only in
         // OnDisable.
         _safeCompositeDisposable.AddTo(this);
      }

      void OnEnable()
      {
         this.Initialize();
      }
      void OnDisable()
      {
         // Clearing the field lets the next OnEnable rebuild the polls, and their fresh
         // DistinctUntilChanged state resends every current value to the material.
         _safeCompositeDisposable?.Dispose(); _safeCompositeDisposable = null;
         _clientMaterialEffect = null;
      }
   }
}
