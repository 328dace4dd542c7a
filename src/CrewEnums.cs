/*
 * Declares the crew enumerations: actions a crew member can take, skills with Russian labels for
 * the Unity Inspector via InspectorName, and the task states a crew member moves through.
 */
using UnityEngine;

namespace FutureTrain
{
    public enum CrewAction { ExtinguishFire, HealSelf, RepairWagon, OperateCannon, Patrol }
    public enum CrewSkill { [InspectorName("Ремонт")] Repair, [InspectorName("Зарядка")] Loading, [InspectorName("Прицеливание")] Aiming, [InspectorName("Тушение")] Firefighting }
    public enum CrewTask
    {
        Idle,
        Running,
        Waiting,
        Loading,
        MovingToSight,
        Aiming,
        Healing,
        FightingFire,
        WaitingForFire,
        Repairing,
        Patrolling,
        MovingToLoad,
        MovingToFirebox,
        Stoking
    }
}
