/*
 * Declares the enumerations that describe a run: its phases, the kinds of node on the route, the
 * reward choices after an elite fight and the kinds of route event. Phase and node values are
 * plain enums, so code that switches on them sees every member listed here.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FutureTrain
{
    public enum RunPhase { Preparing, Battle, Shop, Defeat, Error, Map, Victory, Travelling, Event, EliteReward, BattleVictory }

    public enum RouteNodeKind { Start, Battle, Elite, Shop, Salvage, Boss, Event }
    public enum EliteRewardKind { Weapon, Training, Metal }
    public enum RouteEventKind { AbandonedTrain, DistressSignal, DamagedBridge, Ambush, Workshop, Smugglers, WeaponBuyer, DetachedWagon, RefugeeCaravan, WanderingSpecialist, MedicalStation, TrainingSimulator, SyntheticArchive, FerroxTrial, BurningWarehouse, Minefield, RadioTower, SupplyDepot, Deserter, ArmorPlates }

}
