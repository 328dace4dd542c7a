/*
 * Declares how enemies are chosen and which enemy wagon kinds exist.
 */
using UnityEngine;

namespace FutureTrain
{
    public enum EnemySelection { Fixed, WeightedRandom }
    public enum EnemyWagonKind { Locomotive, Sleeper, Cannon, Medical, Reactor, Shield, Recon }
}
