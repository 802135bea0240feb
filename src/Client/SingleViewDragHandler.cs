/*
 * Turns this element into a draggable vertical splitter. Dragging moves it horizontally, by
 * default within 20–80 % of the parent's width. Each LateUpdate re-clamps it and sizes the left
 * and right targets to the space on either side. A guide image is shown while the pointer is over
 * it.
 */
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.UI;
using VContainer;
using UnityEngine.EventSystems;
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class SingleViewDragHandler : SerializedMonoBehaviour, IPointerEnterHandler, IDragHandler, IPointerExitHandler
    {
        /// <summary>
        /// Fractions of the parent's width that bound the splitter's x; both the drag and
        /// LateUpdate use them.
        /// </summary>
        [OdinSerialize] private readonly float _dragMinRatio = 0.2f;
        [OdinSerialize] private readonly float _dragMaxRatio = 0.8f;

        [OdinSerialize] private readonly Image _dragGuideImage;
        [OdinSerialize] private readonly RectTransform _parentRectTransform;
        [OdinSerialize] private readonly RectTransform _leftTarget;
        [OdinSerialize] private readonly RectTransform _rightTarget;
        [Inject] private readonly ViewServiceBase _viewService;
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            _dragGuideImage.gameObject.SetActive(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Without a canvas the screen point can't be converted, so the drag is ignored.
            if (_viewService.Canvas == null)
            {
                return;
            }
            
            RectTransform rectTransform = transform as RectTransform;

            // An overlay canvas needs a null camera for this conversion; other render modes use
            // the canvas's world camera.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parentRectTransform,
                    eventData.position,
                    _viewService.Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _viewService.Canvas.worldCamera,
                    out Vector2 localPoint))
            {
                // When the parent's pivot is centred, this shifts the point's origin from the
                // pivot to the parent's lower-left corner. For example, with width 1000, a local x
                // of −100 becomes 400, which then falls inside the 200..800 clamp.
                localPoint += new Vector2(_parentRectTransform.rect.width * 0.5f, _parentRectTransform.rect.height * 0.5f);
                rectTransform.anchoredPosition = new Vector2(Mathf.Clamp(localPoint.x,
                                                                        _parentRectTransform.rect.width * _dragMinRatio,
                                                                        _parentRectTransform.rect.width * _dragMaxRatio),
                                                            rectTransform.anchoredPosition.y);
            }
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            _dragGuideImage.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            RectTransform rectTransform = transform as RectTransform;
            // Re-clamps every frame, so the range still holds after the parent resizes, even
            // without a drag.
            rectTransform.anchoredPosition = new Vector2(Mathf.Clamp(rectTransform.anchoredPosition.x,
                                                                     _parentRectTransform.rect.width * _dragMinRatio,
                                                                     _parentRectTransform.rect.width * _dragMaxRatio),
                                                         rectTransform.anchoredPosition.y);
            
            // Example: with a parent width of 1000 and splitter x of 300, the left target gets 300
            // and the right target gets 700.
            _leftTarget.sizeDelta = new Vector2(rectTransform.anchoredPosition.x, _leftTarget.sizeDelta.y);
            _rightTarget.sizeDelta = new Vector2(_parentRectTransform.rect.width - rectTransform.anchoredPosition.x, _rightTarget.sizeDelta.y);
        }
    }
}
