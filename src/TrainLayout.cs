/*
 * Chains the listed cars in order under this object, so that each car's left coupler meets the
 * previous car's right coupler. IsShielded reports whether a listed, active, intact car is covered
 * by an active TrainShield on the same object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    public sealed class TrainLayout : MonoBehaviour
    {
        public List<TrainCar> Cars = new List<TrainCar>();

        public bool IsShielded(TrainCar target)
        {
            var barrier = GetComponent<TrainShield>();
            return target && target.gameObject.activeInHierarchy
                && !target.IsDestroyed && Cars.Contains(target)
                && barrier && barrier.Active;
        }

        [ContextMenu("Arrange Cars")]
        public void Arrange()
        {
            var unique = new HashSet<TrainCar>();
            foreach (var car in Cars)
            {
                // Checks every car before moving any, so a bad entry leaves the layout untouched.
                // Parenting the layout's own object or one of its ancestors beneath it would form
                // a cycle.
                if (!car || !car.LeftCoupler || !car.RightCoupler || !unique.Add(car) ||
                    car.transform == transform || transform.IsChildOf(car.transform))
                {
                    Debug.LogError(
                        "TrainLayout needs unique cars with both couplers and no ancestor of the layout.",
                        this
                    );
                    return;
                }
            }

            TrainCar previous = null;
            foreach (var car in Cars)
            {
                // Resets the local transform first so each car starts at the layout origin before
                // it is shifted.
                car.transform.SetParent(transform, false);
                car.transform.localRotation = Quaternion.identity;
                car.transform.localScale = Vector3.one;
                car.transform.localPosition = Vector3.zero;

                // The first car stays at the origin; each later car is moved by the gap between
                // couplers so the two touch.
                if (previous)
                    car.transform.position +=
                        previous.RightCoupler.position - car.LeftCoupler.position;
                previous = car;
            }
        }
    }
}
