/*
 * Base for a UI canvas service that exposes its Canvas, CanvasScaler and GraphicRaycaster through
 * lazily cached lookups. RequireComponent puts all three on this object. Each getter searches this
 * object and its descendants, inactive ones included, only while its cache field is null.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Core
{
    [RequireComponent(typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))]
    public abstract class ViewServiceBase : ServiceBase
    {
        /// <summary>
        /// GetComponentInChildren checks this object before its descendants, so it returns the
        /// required Canvas on this object rather than a nested one.
        /// </summary>
        public Canvas Canvas
        {
            get
            {
                if (_canvas == null)
                {
                    _canvas = GetComponentInChildren<Canvas>(true);
                }

                return _canvas;
            }
        }
        private Canvas _canvas;

        public CanvasScaler CanvasScaler
        {
            get
            {
                if (_canvasScaler == null)
                {
                    _canvasScaler = GetComponentInChildren<CanvasScaler>(true);
                }

                return _canvasScaler;
            }
        }
        private CanvasScaler _canvasScaler;

        public GraphicRaycaster GraphicRaycaster
        {
            get
            {
                if (_graphicRaycaster == null)
                {
                    _graphicRaycaster = GetComponentInChildren<GraphicRaycaster>(true);
                }

                return _graphicRaycaster;
            }
        }
        private GraphicRaycaster _graphicRaycaster;
    }
}
