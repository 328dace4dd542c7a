/*
 * Decides whether a car is covered by its train's shield. This generator must be powered and
 * active. It and the target must be in the same TrainLayout's car list and not destroyed.
 */
using System;

using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(TrainCar))]
    public sealed class ShieldGenerator : MonoBehaviour
    {
        public ShieldSettings Settings;
        [SerializeField] bool powered = true;
        public bool Powered { get => powered; set => powered = value; }

        public bool Protects(TrainCar target)
        {
            if (!powered || !isActiveAndEnabled || !target || target.IsDestroyed) return false;
            var layout = GetComponentInParent<TrainLayout>();
            if (!layout || target.GetComponentInParent<TrainLayout>() != layout || !layout.Cars.Contains(target)
                || !layout.Cars.Contains(GetComponent<TrainCar>()) || GetComponent<TrainCar>().IsDestroyed) return false;
            // Protection also needs an active TrainShield on the layout object.
            var protection = layout.GetComponent<TrainShield>();
            return protection && protection.Active;
        }
    }
}
