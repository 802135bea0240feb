/*
 * Drives a Button's look through named clips of its AnimationUI base. While the Button is
 * interactable, each pointer or selection event plays the clip mapped to one of five action names.
 * A per-frame check plays the disabled clip while the Button is not interactable. Every call
 * passes isImmediately false, so the base starts the clip normally. A name with no mapped clip
 * makes Play do nothing.
 */
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Telbenix.Core
{
    [RequireComponent(typeof(Button))]
    public class AnimationButton : AnimationUI, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IDeselectHandler
    {
        /// <summary>
        /// These five names are the keys that the base class looks up in its clip dictionary. They
        /// must match those keys exactly, or Play finds no entry and the event has no visible
        /// effect.
        /// </summary>
        [OdinSerialize] private readonly string _NORMAL_ACTION_NAME = "NORMAL";
        [OdinSerialize] private readonly string _HIGHLIGHTED_ACTION_NAME = "HIGHLIGHTED";
        [OdinSerialize] private readonly string _PRESSED_ACTION_NAME = "PRESSED";
        [OdinSerialize] private readonly string _DISABLED_ACTION_NAME = "DISABLED";
        [OdinSerialize] private readonly string _SELECTED_ACTION_NAME = "SELECTED";

        /// <summary>
        /// Resolved lazily and cached, so GetComponent runs only while the cache is null.
        /// RequireComponent keeps a Button on the same object.
        /// </summary>
        private Button CurrentButton
        {
            get
            {
                if (_button == null)
                {
                    _button = GetComponent<Button>();
                }

                return _button;
            }
        }
        private Button _button;
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._HIGHLIGHTED_ACTION_NAME, false);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._NORMAL_ACTION_NAME, false);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._PRESSED_ACTION_NAME, false);
            }
        }

        /// <summary>
        /// Release plays the highlighted clip, not the normal one. When a click follows,
        /// OnPointerClick then replaces it with the selected clip.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._HIGHLIGHTED_ACTION_NAME, false);
            }
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._SELECTED_ACTION_NAME, false);
            }
        }
        
        public void OnDeselect(BaseEventData eventData)
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._NORMAL_ACTION_NAME, false);
            }
        }

        private void Start()
        {
            if (this.CurrentButton.interactable)
            {
                this.Play(this._NORMAL_ACTION_NAME, false);
            }
        }

        /// <summary>
        /// Runs every frame and calls Play again on each frame that the Button stays
        /// non-interactable. The interactable checks in the handlers keep pointer events from
        /// replacing the disabled clip.
        /// </summary>
        private void Update()
        {
            if (!this.CurrentButton.interactable)
            {
                this.Play(this._DISABLED_ACTION_NAME, false);
            }
        }
    }
}
