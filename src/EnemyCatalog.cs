/*
 * Holds an editor-created list of enemy presets that encounter planning picks from by difficulty
 * and weight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Enemy Catalog", fileName = "EnemyCatalog")]
    public sealed class EnemyCatalog : ScriptableObject
    {
        public List<EnemyPreset> Presets = new();
    }
}
