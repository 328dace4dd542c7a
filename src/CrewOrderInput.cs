/*
 * Turns mouse clicks into crew and cannon orders: right click selects a player crew member under
 * the pointer, and left click either gives the selected cannon an enemy wagon as its target or
 * sends the selected crew member to a wagon. Screen positions go through the main view or, in a
 * split view, the enemy camera, then a 2D physics point overlap finds what was clicked. Crew and
 * cannon selection exclude each other, and Status maps a CrewTask to display text.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace FutureTrain
{
    public sealed class CrewOrderInput : MonoBehaviour
    {
        public Camera View;
        public bool HideHUD;
        public WorkWagon[] Wagons;
        public CrewAgent Selected { get; private set; }
        public WorkWagon SelectedCannon { get; private set; }

        /// <summary>
        /// Refused while combat is blocked or the wagon cannot fire; a cannon selection replaces
        /// any crew selection.
        /// </summary>
        public bool SelectCannon(WorkWagon wagon)
        {
            if (RogueRun.BlocksCombat || !wagon || !wagon.PlayerOwned || !wagon.CanOperateWeapon) return false;
            ClearSelection();
            SelectedCannon = wagon;
            return true;
        }

        public void ClearSelection() { RogueRun.StopCrewSelectionVoice();Selected = null; SelectedCannon = null; }

        public bool SelectCrew(CrewAgent crew)
        {
            if (RogueRun.BlocksCombat || !crew || !crew.PlayerControlled || !crew.IsAlive || !crew.isActiveAndEnabled) return false;
            // Selecting crew drops the cannon selection and plays the selection voice.
            Selected=crew;SelectedCannon=null;RogueRun.PlayCrewVoice("CrewSelected",false);return true;
        }

        void Update()
        {
            // Drops selections that became invalid since the last frame through death, disabling
            // or loss of the weapon.
            if (Selected && (!Selected.IsAlive || !Selected.isActiveAndEnabled)) ClearSelection();
            if (SelectedCannon && !SelectedCannon.CanOperateWeapon) SelectedCannon = null;
            if (Mouse.current == null) return;
            bool right = Mouse.current.rightButton.wasPressedThisFrame;
            bool left = Mouse.current.leftButton.wasPressedThisFrame;
            Vector2 screenPosition = Mouse.current.position.ReadValue();
            HandleScreenPointer(screenPosition, right, left);
        }

        public void HandleScreenPointer(Vector2 screen,bool right,bool left)
        {
            // Ignores frames without a click and clicks over the HUD.
            if (!View || (!right && !left)||GameHUD.BlocksPointer(screen))return;
            Camera camera=View;
            // Outside the main view the click can still land in the split view's enemy camera;
            // otherwise it is ignored.
            if (!View.pixelRect.Contains(screen)) {
                var split=View.GetComponent<TrainSplitView>();
                if(!split||!split.EnemyCamera||!split.EnemyCamera.pixelRect.Contains(screen))return;
                camera=split.EnemyCamera;
            }
            // Depth is the camera's distance to z = 0, so the world point lies on that plane.
            Vector2 world=camera.ScreenToWorldPoint(new Vector3(screen.x,screen.y,-camera.transform.position.z));
            HandleWorldPointer(world,right,left);
        }

        public void HandleWorldPointer(Vector2 point,bool right,bool left)
        {
            if(RogueRun.BlocksCombat)return;
            // Syncs transforms so the overlap sees positions moved earlier this frame.
            Physics2D.SyncTransforms();
            var hits = Physics2D.OverlapPointAll(point);
            if (right)
            {
                // Clears first, so right-clicking empty space deselects; the first hit that
                // accepts selection wins.
                ClearSelection();
                foreach (var hit in hits) if (SelectCrew(hit.GetComponent<CrewAgent>())) break;
            }
            else if (left && SelectedCannon)
            {
                // Only enemy wagons can be targeted; the first one the cannon accepts ends the
                // search.
                foreach (var hit in hits)
                {
                    var target=hit.GetComponent<WorkWagon>();
                    if (target && !target.PlayerOwned && SelectedCannon.SetTarget(target)) break;
                }
            }
            else if (left && Selected)
            {
                foreach (var hit in hits)
                {
                    var wagon=hit.GetComponent<WorkWagon>();
                    // The order voice plays only when an assignment is accepted.
                    if (wagon && Selected.AssignTo(wagon)) { RogueRun.PlayCrewVoice("CrewOrder",false);break; }
                }
            }
        }

        /// <summary>
        /// Any state without its own entry, Idle included, falls to the default text.
        /// </summary>
        public static string Status(CrewTask state) => state switch
        {
            CrewTask.MovingToFirebox=>"Идёт к топке",
            CrewTask.Stoking=>"Подбрасывает уголь",
            CrewTask.Patrolling=>"Гуляет по вагону",
            CrewTask.MovingToLoad=>"Идёт заряжать пушку",
            CrewTask.Repairing=>"Ремонтирует вагон",
            CrewTask.WaitingForFire=>"Гуляет — трое уже тушат",
            CrewTask.FightingFire=>"Тушит пожар",
            CrewTask.Running=>"Бежит в вагон",
            CrewTask.Loading=>"Заряжает",
            CrewTask.Aiming=>"Прицеливается",
            CrewTask.Healing=>"Лечится",
            CrewTask.Waiting=>"Ждёт рабочее место",
            CrewTask.MovingToSight=>"Идёт к прицелу",
            _=>"Отдыхает"
        };
    }
}
