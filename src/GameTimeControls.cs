/*
 * Singleton that owns Time.timeScale and maps Escape to the pause menu, Space to pause and 1/2 to
 * normal and double speed. Only the first enabled instance acts; later ones disable themselves.
 * SetSpeed is the single gate for speed changes: it accepts only 0, 1 or 2, refuses everything
 * while the pause menu is open and refuses nonzero speeds while RogueRun.BlocksCombat. The fields
 * remember the last running speed, so both unpausing and closing the menu return to it. The early
 * execution order lets it set the time scale before scripts with the default order run.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace FutureTrain
{
    [DefaultExecutionOrder(-1000)]
    public sealed class GameTimeControls : MonoBehaviour
    {
        public static GameTimeControls Instance { get; private set; }

        private float speedBeforeMenu = 1f;
        private float resumeSpeed = 1f;

        public bool Paused => Time.timeScale == 0f;
        public float Speed => Time.timeScale;
        public bool PauseMenuOpen { get; private set; }
        public Rect PanelRect => GameHUD.Instance ? GameHUD.Instance.TimePanelScreenRect : Rect.zero;

        private void OnEnable()
        {
            // A duplicate disables itself. Its OnDisable then does nothing because Instance is not
            // this.
            if (Instance && Instance != this)
            {
                enabled = false;
                return;
            }
            Instance = this;
            Time.timeScale = 1f;
            resumeSpeed = 1f;
        }

        private void OnDisable()
        {
            // Restores normal time when the owning instance goes away, so a pause does not outlive
            // it.
            if (Instance == this)
            {
                PauseMenuOpen = false;
                Time.timeScale = 1f;
                Instance = null;
            }
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // The else-if chain handles one key per frame, with Escape taking precedence.
            if (keyboard.escapeKey.wasPressedThisFrame) TogglePauseMenu();
            else if (keyboard.spaceKey.wasPressedThisFrame) TogglePause();
            else if (keyboard.digit1Key.wasPressedThisFrame) SetSpeed(1f);
            else if (keyboard.digit2Key.wasPressedThisFrame) SetSpeed(2f);
        }

        private void TogglePauseMenu()
        {
            // The menu only opens when a GameHUD exists to show it.
            if (PauseMenuOpen) ClosePauseMenu();
            else if (GameHUD.Instance)
            {
                speedBeforeMenu = Time.timeScale;
                PauseMenuOpen = true;
                Time.timeScale = 0f;
                GameHUD.Instance.ShowPauseMenu(true);
            }
        }

        public void ClosePauseMenu()
        {
            if (!PauseMenuOpen) return;
            PauseMenuOpen = false;
            // PauseMenuOpen must be cleared first because SetSpeed refuses while it is set. If
            // combat is blocked, a saved speed of 2 is rejected and time stays at 0.
            SetSpeed(speedBeforeMenu);
            if (GameHUD.Instance) GameHUD.Instance.ShowPauseMenu(false);
        }

        public void SetSpeed(float speed)
        {
            if (PauseMenuOpen) return;
            // Exact comparisons, so a value such as 1.5 is ignored.
            if (speed != 0f && speed != 1f && speed != 2f) return;
            if (speed > 0f && RogueRun.BlocksCombat) return;
            if (speed > 0f) resumeSpeed = speed;
            else if (Time.timeScale > 0f) resumeSpeed = Time.timeScale;
            Time.timeScale = speed;
        }

        public void TogglePause() => SetSpeed(Paused ? resumeSpeed : 0f);
        public static bool BlocksPointer(Vector2 screen) => GameHUD.BlocksPointer(screen);
    }
}
