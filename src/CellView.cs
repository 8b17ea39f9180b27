using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Клетка карты: префаб темы для своего символа. Знает свои координаты, символ, что на ней
    /// стоит (фонарь, колодец, мост) и точки, куда встаёт фонарщик и где всплывают подписи.
    /// </summary>
    [DisallowMultipleComponent]
    public class CellView : MonoBehaviour
    {
        public Vector2Int coord;
        public char symbol;

        [Header("Части")]
        public LampView lamp;
        public VentView vent;
        public BridgeView bridge;
        [Tooltip("Земля клетки — «подпрыгивает» при прибытии.")]
        public SpriteRenderer floor;

        [Header("Точки")]
        [Tooltip("Куда встаёт фонарщик. Пусто — центр клетки.")]
        public Transform standPoint;
        [Tooltip("Где всплывают подписи и цена пути. Пусто — над центром клетки.")]
        public Transform labelPoint;

        /// <summary>Мировая точка центра гекса.</summary>
        public Vector3 Center => transform.position;
        public Vector3 StandPosition => standPoint != null ? standPoint.position : Center;
        public Vector3 LabelPosition => labelPoint != null ? labelPoint.position : Center + Vector3.up * 0.8f;
    }
}
