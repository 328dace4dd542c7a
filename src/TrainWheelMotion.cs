/*
 * Spins the wheel transforms about z by the angle a wheel of Radius rolls through. The speed comes
 * from an enabled parent TrainTravel, or otherwise from this component's own Speed.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class TrainWheelMotion : MonoBehaviour
    {
        [Min(0.01f)] public float Radius = .3f;
        // Used only while the train is detached.
        public float Speed = 1.5f;
        public Transform[] Wheels;
        private float angle;

        private void Update()
        {
            Advance(Time.deltaTime);
        }

        public void Advance(float seconds)
        {
            var travel = GetComponentInParent<TrainTravel>();
            float trainSpeed = travel && travel.isActiveAndEnabled ? travel.LocalSpeed : Speed;
            // The angular rate is speed over radius in radians, converted to degrees and
            // subtracted. For example, 1.5 / 0.3 gives 5 rad/s, about 286 degrees per second.
            angle = Mathf.Repeat(
                angle - trainSpeed / Mathf.Max(.01f, Radius) * Mathf.Rad2Deg * seconds,
                360f
            );
            if (Wheels == null) return;
            foreach (var wheel in Wheels)
                if (wheel) wheel.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
