/*
 * Holds the train's four weapon slots and re-lays the player train's cars while keeping crew where
 * they stood on them. Arrange records each crew agent's position relative to its nearest active
 * car and lets the train lay out its cars. It then shifts all cars so their span is centred on
 * center.x and puts the crew back on their cars. Finally it refreshes rails, crew-order input and
 * 2D physics transforms. CanArrange is the check to pass first, because Arrange indexes Cars[0]
 * and dereferences each car.
 */
namespace FutureTrain {
using System.Collections.Generic;
using UnityEngine;

/// Exactly four train-owned weapon slots; all weapon movement is explicit.
public sealed class PlayerStorage {
    public const int Capacity = 4;
    private readonly CannonWeapon[] weapons = new CannonWeapon[Capacity];

    /// <summary>
    /// Out-of-range slots read as null.
    /// </summary>
    public CannonWeapon GetWeapon(int slot) => slot >= 0 && slot < Capacity ? weapons[slot] : null;
    /// <summary>
    /// Uses Unity's object truth test, so destroyed weapons count as empty.
    /// </summary>
    public int Count { get { var n = 0; foreach (var w in weapons) if (w) n++; return n; } }
    /// <summary>
    /// -1 means every slot is taken.
    /// </summary>
    public int FirstFreeSlot { get { for (var i = 0; i < Capacity; i++) if (!weapons[i]) return i; return -1; } }
    public bool Full => FirstFreeSlot < 0;
    internal void SetWeapon(int slot, CannonWeapon weapon) => weapons[slot] = weapon;
}

internal static class PlayerTrainAssembly {
    /// <summary>
    /// Fails on a missing or empty car list, a null car, missing couplers, a repeated car, or a car
    /// that is the train's own transform or one of its ancestors.
    /// </summary>
    public static bool CanArrange(TrainLayout train) {
        if (!train || train.Cars == null || train.Cars.Count == 0) return false;
        var cars = new HashSet<TrainCar>();
        foreach (var car in train.Cars) {
            if (!car || !car.LeftCoupler || !car.RightCoupler || !cars.Add(car)
                || car.transform == train.transform || train.transform.IsChildOf(car.transform))
                return false;
        }
        return true;
    }

    public static void Arrange(TrainLayout train, Vector3 center) {
        var passengers = new List<Passenger>();
        foreach (var crew in train.GetComponentsInChildren<CrewAgent>(true)) {
            TrainCar nearest = null;
            var distance = float.PositiveInfinity;
            foreach (var car in train.Cars) {
                if (!car.gameObject.activeInHierarchy) continue;
                // Only distance along the car's local x counts.
                var d = Mathf.Abs(car.transform.InverseTransformPoint(crew.transform.position).x);
                if (d < distance) { nearest = car; distance = d; }
            }
            if (nearest) {
                passengers.Add(new Passenger { Crew = crew, Car = nearest,
                    LocalPosition = nearest.transform.InverseTransformPoint(crew.transform.position) });
                // Cancel runs after the position is recorded, so the crew is restored to where it
                // stood.
                crew.Cancel();
            }
        }
        train.Arrange();
        // The span covers points 2 units either side of each car's origin along its local x.
        var bounds = new Bounds(train.Cars[0].transform.position, Vector3.zero);
        foreach (var car in train.Cars) {
            bounds.Encapsulate(car.transform.TransformPoint(new Vector3(-2f, 0, 0)));
            bounds.Encapsulate(car.transform.TransformPoint(new Vector3(2f, 0, 0)));
        }
        // Only x is shifted: a span centred at 3 with center.x 0 moves every car by -3.
        var delta = center.x - bounds.center.x;
        foreach (var car in train.Cars) car.transform.position += Vector3.right * delta;
        foreach (var passenger in passengers)
            passenger.Crew.transform.position = passenger.Car.transform.TransformPoint(passenger.LocalPosition);
        var travel = train.GetComponent<TrainTravel>();
        if (travel) travel.FitRails(train);
        var input = Object.FindAnyObjectByType<CrewOrderInput>();
        if (input) {
            input.ClearSelection();
            input.Wagons = train.GetComponentsInChildren<WorkWagon>();
        }
        // Pushes the moved transforms to 2D physics before its next step.
        Physics2D.SyncTransforms();
    }

    private struct Passenger {
        public CrewAgent Crew;
        public TrainCar Car;
        public Vector3 LocalPosition;
    }
}
}
