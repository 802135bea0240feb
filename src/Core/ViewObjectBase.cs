/*
 * A view that shows and hides itself in one of two ways. If it has its own show or hide clip
 * transition, it plays that clip. If the clip is missing, it toggles the alpha and active state of
 * its first CanvasGroup. Either way it forwards SHOW, HIDE and IDLE to every AnimationUI beneath
 * it. OnInitialized must run before Show or Hide: it creates the status property, hands its
 * teardown to AddToFirstDisposable, gathers the AnimationUI children and, by default, hides at
 * once. The async forms wait until every started state is finished, and the caller's token or the
 * base run token can cancel that wait. Status moves from NONE through SHOWING to SHOWN, or through
 * HIDING to HIDDEN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using UnityEngine;

namespace Telbenix.Core
{
    [RequireComponent(typeof(AnimancerComponent), typeof(Animator))]
    public abstract class ViewObjectBase : ObjectBaseWithSceneScopeInstaller
    {
        /// <summary>
        /// NONE holds only from creation in OnInitialized until the first Show or Hide. With
        /// auto-hide on, OnInitialized already leaves the status at HIDDEN.
        /// </summary>
        public enum VisualStatus { NONE, SHOWING, SHOWN, HIDING, HIDDEN }

        /// <summary>
        /// When true, OnInitialized calls HideImmediately, so the view starts hidden without any
        /// animation.
        /// </summary>
        [OdinSerialize] private readonly bool _isAutoHideOnStarted = true;
        [OdinSerialize] private readonly ClipTransition _showTransition = new();
        [OdinSerialize] private readonly ClipTransition _hideTransition = new();

        /// <summary>
        /// The true argument includes inactive objects, so the group is still found after a hide
        /// has deactivated its object. This object is checked first, then its descendants, and the
        /// first match is taken.
        /// </summary>
        public CanvasGroup RootCanvasGroup
        {
            get
            {
                if (_rootCanvasGroup == null)
                {
                    _rootCanvasGroup = GetComponentInChildren<CanvasGroup>(true);
                }
                
                return _rootCanvasGroup;
            }
        }
        private CanvasGroup _rootCanvasGroup;
        
        public ReadOnlyReactiveProperty<VisualStatus> CurrentVisualStatus => _currentVisualStatus;
        /// <summary>
        /// Set in OnInitialized and set back to null by the teardown. Show, Hide and their
        /// immediate forms need it to be set.
        /// </summary>
        protected ReactiveProperty<VisualStatus> _currentVisualStatus;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            this._currentVisualStatus = new ReactiveProperty<VisualStatus>(VisualStatus.NONE);
            // Completes the property before disposing it, so observers of CurrentVisualStatus
            // receive OnCompleted.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _currentVisualStatus?.OnCompleted();
                _currentVisualStatus?.Dispose();
                _currentVisualStatus = null;
            }));

            this.InitializeDirection();

            if (this._isAutoHideOnStarted)
            {
                this.HideImmediately();
            }
        }
        
        #region animation control

        public AnimancerComponent CurrentAnimancer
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
        /// Caches every AnimationUI on this object and its descendants, inactive ones included. The
        /// list is cleared first, so a repeated call does not add duplicate entries.
        /// </summary>
        private void InitializeDirection()
        {
            this._animationUIs.Clear();
            this._animationUIs.AddRange(this.GetComponentsInChildren<AnimationUI>(true));
        }

        public virtual async UniTask Show(CancellationToken cancellationToken = default)
        {
            // The linked source cancels the wait when either the object's run token or the
            // caller's token is cancelled. The using declaration disposes it when Show returns.
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(this._runCTS.Token, cancellationToken);

            this._currentVisualStatus.Value = VisualStatus.SHOWING;

            if (this._showTransition?.Clip != null)
            {
                // The view's own state is added first, then PlayDirection appends each child's
                // SHOW state, so one wait covers them all. A child with no SHOW clip adds null,
                // which counts as done.
                var states = new List<AnimancerState>()
                {
                    this.CurrentAnimancer.Play(this._showTransition),
                };
                this.PlayDirection(ViewDefine.SHOW_ACTION_NAME, false, states);
                // IDLE starts right after SHOW, before the wait. Its states are not added to the
                // list, so the wait does not cover them.
                this.PlayDirection(ViewDefine.IDLE_ACTION_NAME, false);

                // Checked once per frame. A state counts as done when it is null, has stopped
                // playing, or its normalized time has reached 1. For example, a state at 0.4 keeps
                // the wait going, and one at 1.0 lets it end.
                await UniTask.WaitUntil(() => states.All(state => state == null || !state.IsPlaying || state.NormalizedTime >= 1f), cancellationToken: linkedCTS.Token);
            }
            else
            {
                // Without a show clip, the group is made fully opaque and active first. The
                // children's SHOW and IDLE then start without any wait.
                this.RootCanvasGroup.alpha = 1f;
                this.RootCanvasGroup.gameObject.SetActive(true);
                    
                this.PlayDirection(ViewDefine.SHOW_ACTION_NAME, false);
                this.PlayDirection(ViewDefine.IDLE_ACTION_NAME, false);
            }
            
            this._currentVisualStatus.Value = VisualStatus.SHOWN;
        }

        public virtual void ShowImmediately()
        {
            this._currentVisualStatus.Value = VisualStatus.SHOWING;
            
            if (this._showTransition?.Clip != null)
            {
                // A fade of 0 with FixedSpeed gives the state full weight at once. Setting
                // normalized time to 1 then jumps to the clip's final pose, so the shown end state
                // appears without playback.
                var state = this.CurrentAnimancer.Play(this._showTransition, 0f, FadeMode.FixedSpeed);
                state.NormalizedTime = 1f;
                    
                this.PlayDirection(ViewDefine.SHOW_ACTION_NAME, true);
                this.PlayDirection(ViewDefine.IDLE_ACTION_NAME, true);
            }
            else
            {
                this.RootCanvasGroup.alpha = 1f;
                this.RootCanvasGroup.gameObject.SetActive(true);

                this.PlayDirection(ViewDefine.SHOW_ACTION_NAME, true);
                this.PlayDirection(ViewDefine.IDLE_ACTION_NAME, true);
            }
            
            this._currentVisualStatus.Value = VisualStatus.SHOWN;
        }
        
        /// <summary>
        /// Mirrors Show without IDLE. On the clip path the CanvasGroup is not touched, so the
        /// visible result depends on what the hide clip animates.
        /// </summary>
        public virtual async UniTask Hide(CancellationToken cancellationToken = default)
        {
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(this._runCTS.Token, cancellationToken);
            
            this._currentVisualStatus.Value = VisualStatus.HIDING;

            if (this._hideTransition?.Clip != null)
            {
                var states = new List<AnimancerState>()
                {
                    this.CurrentAnimancer.Play(this._hideTransition),
                };
                this.PlayDirection(ViewDefine.HIDE_ACTION_NAME, false, states);
                
                await UniTask.WaitUntil(() => states.All(state => state == null || !state.IsPlaying || state.NormalizedTime >= 1f), cancellationToken: linkedCTS.Token);
            }
            else
            {
                // The group is deactivated before HIDE is forwarded. This is the reverse of Show,
                // which activates the group before forwarding SHOW.
                this.RootCanvasGroup.alpha = 0f;
                this.RootCanvasGroup.gameObject.SetActive(false);
                this.PlayDirection(ViewDefine.HIDE_ACTION_NAME, false);
            }
            
            this._currentVisualStatus.Value = VisualStatus.HIDDEN;
        }

        /// <summary>
        /// OnInitialized calls this when auto-hide is on, so it can run before any Show. It ends in
        /// HIDDEN on both paths.
        /// </summary>
        public virtual void HideImmediately()
        {
            this._currentVisualStatus.Value = VisualStatus.HIDING;
            
            if (this._hideTransition?.Clip != null)
            {
                var state = this.CurrentAnimancer.Play(this._hideTransition, 0f, FadeMode.FixedSpeed);
                state.NormalizedTime = 1f;
                
                this.PlayDirection(ViewDefine.HIDE_ACTION_NAME, true);
            }
            else
            {
                this.RootCanvasGroup.alpha = 0f;
                this.RootCanvasGroup.gameObject.SetActive(false);
                
                this.PlayDirection(ViewDefine.HIDE_ACTION_NAME, true);
            }
            
            this._currentVisualStatus.Value = VisualStatus.HIDDEN;
        }
        
        /// <summary>
        /// Filled by InitializeDirection. Until OnInitialized has run it is empty, and
        /// PlayDirection then does nothing.
        /// </summary>
        private readonly List<AnimationUI> _animationUIs = new();
        
        /// <summary>
        /// When a states list is given, each child's returned state, null included, is appended so
        /// the caller can wait on it. Without a list the return values are discarded.
        /// </summary>
        private void PlayDirection(string actionName, bool isImmediately, List<AnimancerState> states = null)
        {
            foreach (var ui in this._animationUIs)
            {
                if (states != null)
                {
                    states.Add(ui.Play(actionName, isImmediately));
                }
                else
                {
                    ui.Play(actionName, isImmediately);
                }
            }
        }

        #endregion
    }
}
