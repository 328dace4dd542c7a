/*
 * Splits the screen into two stacked camera views, the player train in the lower half and the
 * enemy train in the upper half, both shifted right by the HUD fraction. Every LateUpdate, in edit
 * mode as well as play mode, Fit gives both orthographic cameras one shared size large enough for
 * the wider and taller of the two trains plus padding. It then centres each camera on its own
 * train's bounds, which include any shield envelope. In play mode a background child is created
 * once and given this view and its settings.
 */
using UnityEngine;

namespace FutureTrain
{
    [ExecuteAlways]
    public sealed class TrainSplitView : MonoBehaviour
    {
        public Camera PlayerCamera;
        public Camera EnemyCamera;
        public TrainLayout PlayerTrain;
        public TrainLayout EnemyTrain;
        [Min(0f)] public float HorizontalPadding = 1.2f;
        [Min(0f)] public float VerticalPadding = 0.8f;

        public IndustrialBackgroundSettings BackgroundSettings;
        public float HudLeftFraction { get; set; }
        private IndustrialBackground runtimeBackground;

        private void EnsureBackground()
        {
            // Only during play, so running in the editor never adds objects to the scene, and only
            // once while the created background still exists.
            if (Application.isPlaying && BackgroundSettings && !runtimeBackground)
            {
                GameObject child = new GameObject("Industrial background");
                child.transform.SetParent(transform, false);
                var background = child.AddComponent<IndustrialBackground>();
                background.View = this;
                background.Settings = BackgroundSettings;
                runtimeBackground = background;
            }
        }

        private void LateUpdate()
        {
            Fit();
            EnsureBackground();
        }

        public void Fit()
        {
            if (!PlayerCamera || !EnemyCamera || !PlayerTrain || !EnemyTrain) return;
            // Clamped to 0–0.35, so the camera views always keep at least 65% of the screen width.
            float left = Mathf.Clamp(HudLeftFraction, 0f, 0.35f);
            PlayerCamera.rect = new Rect(left, 0f, 1f - left, 0.5f);
            EnemyCamera.rect = new Rect(left, 0.5f, 1f - left, 0.5f);

            Bounds player = ViewBounds(PlayerTrain);
            Bounds enemy = ViewBounds(EnemyTrain);
            // Both views have the same size, so the player camera's aspect serves both. The 0.1
            // floor avoids dividing by zero.
            float aspect = Mathf.Max(0.1f, PlayerCamera.aspect);
            // Takes the larger of the width-driven and height-driven half-heights. For example,
            // widths 20 and 16, heights 4 and 3.5 and aspect 2 with the default padding give (10 +
            // 1.2) / 2 = 5.6 against 2 + 0.8 = 2.8, so the size is 5.6. The shared size keeps both
            // trains at the same scale.
            float size = Mathf.Max(
                (Mathf.Max(player.size.x, enemy.size.x) * 0.5f + HorizontalPadding) / aspect,
                Mathf.Max(player.size.y, enemy.size.y) * 0.5f + VerticalPadding);
            Position(PlayerCamera, player, size);
            Position(EnemyCamera, enemy, size);
        }

        private static Bounds ViewBounds(TrainLayout train)
        {
            Bounds bounds = BoundsOf(train);
            var shieldVisual = train.GetComponent<TrainShieldVisual>();
            if (shieldVisual && shieldVisual.TryGetEnvelope(out Bounds envelope))
                bounds.Encapsulate(envelope);
            return bounds;
        }

        private static void Position(Camera camera, Bounds bounds, float size)
        {
            camera.orthographic = true;
            camera.orthographicSize = size;
            // Only x and y follow the bounds; depth is fixed at -10.
            camera.transform.position = new Vector3(
                bounds.center.x,
                bounds.center.y,
                -10f);
        }

        public static Bounds BoundsOf(TrainLayout layout)
        {
            bool found = false;
            // With no active cars, the result is a zero-size box at the layout's position.
            Bounds b = new Bounds(layout.transform.position, Vector3.zero);
            foreach (TrainCar car in layout.Cars)
            {
                if (!car || !car.gameObject.activeInHierarchy) continue;
                // Each active car contributes a local box from (-2, -0.35) to (2, 3.1) transformed
                // to world space. The first car replaces the starting box, so the layout position
                // itself is not included.
                Vector3 low = car.transform.TransformPoint(new Vector3(-2f, -0.35f, 0f));
                Vector3 high = car.transform.TransformPoint(new Vector3(2f, 3.1f, 0f));
                if (!found)
                {
                    b = new Bounds(low, Vector3.zero);
                    found = true;
                }
                b.Encapsulate(low);
                b.Encapsulate(high);
            }
            return b;
        }
    }
}
