/*
 * Drives a saturation effect on the material held by the sibling ClientMaterialEffect. Initialize
 * resolves that component and starts two per-frame polls, one per serialized field, which write
 * the enable keyword and float, or the saturation value, to RuntimeMaterial only when that field
 * changes. OnEnable and the property setters call Initialize, which returns early once the
 * subscriptions exist. OnDisable disposes them, so the next enable resends the current values.
 */
using System;
using Sirenix.OdinInspector;
using UnityEngine;
using R3;
using Telbenix.Utility;

namespace Telbenix.Client
{
   [ExecuteAlways]
   [AddComponentMenu("@Miterix/Material Effects/@Properties/Saturation")]
   [RequireComponent(typeof(ClientMaterialEffect))]
   public class Color_Saturation : SerializedMonoBehaviour
   {
      [SerializeField]
      protected bool _saturation_Enable = false;
      /// <summary>
      /// Range limits only the inspector slider; the Saturation setter stores any float unchanged.
      /// </summary>
      [SerializeField, Range(0f, 10f)]
      protected float _saturation_Value = 1f;
      static readonly string SATURATION_ENABLE_ON = "_ENABLESATURATION_ON";
      static readonly int SATURATION_ENABLE_ID = Shader.PropertyToID("_EnableSaturation");
      static readonly int SATURATION_VALUE_ID = Shader.PropertyToID("_Saturation");

      /// <summary>
      /// This is non-null exactly while the subscriptions are live, and Initialize uses it as its
      /// already-initialized flag.
      /// </summary>
      SafeCompositeDisposable _safeCompositeDisposable = null;
      ClientMaterialEffect _clientMaterialEffect = null;
      /// <summary>
      /// Setters run Initialize first, so assigning a value before OnEnable still starts the polls
      /// that push it to the material.
      /// </summary>
      public bool IsOn { get { return _saturation_Enable; } set { this.Initialize(); _saturation_Enable = value; } }
      public float Saturation { get { return _saturation_Value; } set { this.Initialize(); _saturation_Value = value; } }
      /// <summary>
      /// This check throws unless the source material already has the saturation keyword enabled;
      /// calls to it are removed when UNITY_EDITOR is not defined.
      /// </summary>
      [System.Diagnostics.Conditional("UNITY_EDITOR")]
      void ASSET_ENABLE()
      {
         if (_clientMaterialEffect != null)
         {
            if (false == _clientMaterialEffect.IsOriginalMaterialKeywordEnabled(SATURATION_ENABLE_ON))
            {
               throw new System.Exception("saturation is not enabled.");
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
            throw new Exception("client material effect is not found.");
         }

         _safeCompositeDisposable = new SafeCompositeDisposable
         {
            Observable.EveryUpdate().Select(_ => _saturation_Enable).DistinctUntilChanged().Subscribe(_value =>
            {
               // Outside play mode the toggle is not written. Because DistinctUntilChanged has
               // already seen this value, it is not resent until the field changes again.
               if (false == Application.isPlaying) return;
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               if (_value)
               {
                  _clientMaterialEffect.RuntimeMaterial.EnableKeyword(SATURATION_ENABLE_ON);
                  _clientMaterialEffect.RuntimeMaterial.SetFloat(SATURATION_ENABLE_ID, 1f);
               }
               else
               {
                  _clientMaterialEffect.RuntimeMaterial.DisableKeyword(SATURATION_ENABLE_ON);
                  _clientMaterialEffect.RuntimeMaterial.SetFloat(SATURATION_ENABLE_ID, 0f);
               }
            }),

            Observable.EveryUpdate().Select(_ => _saturation_Value).DistinctUntilChanged().Subscribe(_value =>
            {
               if (_clientMaterialEffect == null || _clientMaterialEffect.RuntimeMaterial == null) return;
               _clientMaterialEffect.RuntimeMaterial.SetFloat(SATURATION_VALUE_ID, _value);
            }),
         };
         _safeCompositeDisposable.AddTo(this);
      }

      void OnEnable()
      {
         this.Initialize();
      }
      void OnDisable()
      {
         _safeCompositeDisposable?.Dispose(); _safeCompositeDisposable = null;
         _clientMaterialEffect = null;
      }
   }
}
