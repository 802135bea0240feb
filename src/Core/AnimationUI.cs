/*
 * Maps action names to Animancer clip transitions and plays or stops them on the
 * AnimancerComponent that RequireComponent keeps on this object. Play and the named Stop look up
 * one name and skip it when it has no entry or its clip is null. The unnamed Stop walks every
 * entry. With isImmediately true, the state's normalized time is set to 1, so the clip shows its
 * last frame at once. ViewObjectBase gathers these components from its children and plays its
 * SHOW, HIDE and IDLE names on them.
 */
using System.Collections.Generic;
using Animancer;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace Telbenix.Core
{
    [RequireComponent(typeof(Animator), typeof(AnimancerComponent))]
    public class AnimationUI : SerializedMonoBehaviour
    {
        /// <summary>
        /// Keys are action names such as those used by AnimationButton and ViewDefine. Lookups use
        /// the dictionary's default comparer, so they are exact and case-sensitive.
        /// </summary>
        [OdinSerialize] private readonly Dictionary<string, ClipTransition> _clipTransitions = new();

        #region animation control

        private AnimancerComponent CurrentAnimancer
        {
            get
            {
                if (_animancer == null)
                {
                    _animancer = GetComponent<AnimancerComponent>();
                }

                return _animancer;
            }
        }
        private AnimancerComponent _animancer;

        /// <summary>
        /// Returns the started state, or null when the name has no entry or its clip is null.
        /// ViewObjectBase.PlayDirection collects this return value, and its wait treats null as
        /// already finished.
        /// </summary>
        public AnimancerState Play(string actionName, bool isImmediately)
        {
            AnimancerState state = null;
            if (this._clipTransitions.TryGetValue(actionName, out var clipTransition) && clipTransition.Clip != null)
            {
                if (isImmediately)
                {
                    state = this.CurrentAnimancer.Play(clipTransition);
                    state.NormalizedTime = 1f;
                }
                else
                {
                    state = this.CurrentAnimancer.Play(clipTransition);
                }
            }

            return state;
        }

        /// <summary>
        /// Acts only when the mapped clip is currently playing, so stopping an idle or unknown name
        /// does nothing.
        /// </summary>
        public void Stop(string actionName, bool isImmediately)
        {
            if (this._clipTransitions.TryGetValue(actionName, out var clipTransition) && clipTransition.Clip != null && this.CurrentAnimancer.IsPlaying(clipTransition))
            {
                if (isImmediately)
                {
                    var state = this.CurrentAnimancer.Stop(clipTransition);
                    state.NormalizedTime = 1f;
                }
                else
                {
                    this.CurrentAnimancer.Stop(clipTransition);
                }
            }
        }

        /// <summary>
        /// Stops every mapped transition that is currently playing and leaves the others alone.
        /// </summary>
        public void Stop(bool isImmediately)
        {
            foreach (var clipTransition in this._clipTransitions.Values)
            {
                if (this.CurrentAnimancer.IsPlaying(clipTransition))
                {
                    if (isImmediately)
                    {
                        var state = this.CurrentAnimancer.Stop(clipTransition);
                        state.NormalizedTime = 1f;
                    }
                    else
                    {
                        this.CurrentAnimancer.Stop(clipTransition);
                    }
                }
            }
        }

        #endregion
    }
}
