/*
 * Tunable look of the train shield's arc: material and tint, height scaling and padding, side and
 * roof clearance, rim and glow widths, fill and hex-pattern opacity and size, bottom extension and
 * fade, and pulse speed.
 */
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Shield Visual Settings", fileName = "ShieldVisual")]
    public sealed class ShieldVisualSettings : ScriptableObject
    {
        public Material Material;
        /// <summary>
        /// The three-argument Color constructor leaves alpha at 1.
        /// </summary>
        public Color Color = new Color(0.15f, 0.8f, 1f);
        [Min(1f), Tooltip("Высота дуги относительно высоты состава.")]
        public float HeightMultiplier = 1.7f;
        [Min(0f)] public float HeightPadding = 0.3f;
        [Min(0.05f), Tooltip("Запас у крайних вагонов.")]
        public float SideClearance = 0.15f;
        [Min(0.05f), Tooltip("Минимальный запас над крышей крайних вагонов; ширина дуги подбирается автоматически.")]
        public float RoofClearance = 0.1f;
        [Min(0.005f)] public float RimWidth = 0.025f;
        [Min(0.01f)] public float GlowWidth = 0.12f;
        /// <summary>
        /// Range and Min limit values only when they are edited in the Inspector; values assigned
        /// from code are not clamped.
        /// </summary>
        [Range(0f, 0.2f)] public float FillOpacity = 0.045f;
        [Range(0f, 0.3f)] public float HexOpacity = 0.035f;
        [Min(0f), Tooltip("Продление боков щита вниз от середины корпуса, без изменения верхней дуги.")]
        public float BottomExtension = 0.85f;
        [Min(0.05f), Tooltip("Высота плавного исчезновения у нижней границы щита.")]
        public float BottomFade = 0.6f;
        [Min(0.1f)] public float HexSize = 0.45f;
        [Min(0f)] public float PulseSpeed = 0.6f;
    }
}
