/*
 * Resizes the GridLayoutGroup's cells every frame so that constraintCount cells, with padding and
 * spacing, exactly fill the target rect along one axis at a fixed width-to-height ratio.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Client {
    [RequireComponent(typeof(GridLayoutGroup))]
    public sealed class GridAutoSize : SerializedMonoBehaviour {
        [OdinSerialize] private readonly RectTransform _targetRegionRectTransform;
        /// <summary>
        /// Cell width divided by cell height; 1 gives square cells.
        /// </summary>
        [OdinSerialize] private readonly float         _widthPerHeight = 1.0f;
        [OdinSerialize] private readonly FitType       _fitType;

        private GridLayoutGroup _gridLayoutGroup;

        /// <summary>
        /// BY_WIDTH fits constraintCount cells across the region's width; BY_HEIGHT fits them down
        /// its height.
        /// </summary>
        public enum FitType { BY_WIDTH, BY_HEIGHT }

        private void Awake() {
            _gridLayoutGroup = GetComponent<GridLayoutGroup>();
        }

        /// <summary>
        /// A constraintCount of 0 makes the float division give an infinite or NaN cell size rather
        /// than throw.
        /// </summary>
        private void Update() {
            RectTransform region = _targetRegionRectTransform;
            switch (_fitType) {
                case FitType.BY_WIDTH: {
                    // Example: width 1000, padding 10 and 10, spacing 20 and 3 columns give (1000
                    // − 20 − 40) / 3 ≈ 313.3, and the height is that divided by _widthPerHeight.
                    var cellWidth = (region.rect.width - _gridLayoutGroup.padding.left - _gridLayoutGroup.padding.right -
                                     _gridLayoutGroup.spacing.x * (_gridLayoutGroup.constraintCount - 1)) / _gridLayoutGroup.constraintCount;
                
                    _gridLayoutGroup.cellSize = new Vector2(cellWidth, cellWidth / _widthPerHeight);
                } break;
            
                case FitType.BY_HEIGHT: {
                    var cellHeight = (region.rect.height - _gridLayoutGroup.padding.top - _gridLayoutGroup.padding.bottom - 
                                      _gridLayoutGroup.spacing.y * (_gridLayoutGroup.constraintCount - 1)) / _gridLayoutGroup.constraintCount;
                
                    _gridLayoutGroup.cellSize = new Vector2(cellHeight * _widthPerHeight, cellHeight);
                } break;
            }
        }
    }
}
