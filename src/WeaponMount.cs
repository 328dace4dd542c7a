/*
 * Owns at most one CannonWeapon parented under a socket on a train car, and keeps the car's Muzzle
 * pointed at that weapon's visual muzzle. InstallWeapon clones a prefab and destroys the previous
 * weapon, and RemoveWeapon destroys the current one. ExchangeStoredWeapon instead moves an
 * existing scene weapon onto the mount and parks the previous one, deactivated, under a storage
 * transform. Each install path copies the mount's layer onto the whole weapon hierarchy, resets
 * the weapon for battle and ends with Refresh, which reactivates the weapon and reassigns the
 * car's Muzzle.
 */
using UnityEngine;

namespace FutureTrain
{
    [DisallowMultipleComponent, RequireComponent(typeof(TrainCar))]
    public sealed class WeaponMount : MonoBehaviour
    {
        [Tooltip("Место установки. Локальный ноль префаба оружия совмещается с этой точкой.")]
        public Transform Socket;
        /// <summary>
        /// Serialized so that a weapon placed in the editor stays attached when the scene is saved.
        /// </summary>
        [SerializeField] private CannonWeapon installedWeapon;

        public CannonWeapon InstalledWeapon => installedWeapon;
        public WorkWagon Wagon => GetComponent<WorkWagon>();

        private void OnEnable()
        {
            // Copies the mount's layer onto every child, including inactive ones, so the weapon
            // renders and collides with its car.
            if (installedWeapon)
                foreach (Transform t in installedWeapon.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = gameObject.layer;
            Refresh(GetComponent<TrainCar>());
        }

        private void OnDisable()
        {
            // Suspends the weapon when the mount is disabled.
            if (installedWeapon) installedWeapon.Suspend();
        }

        private void Refresh(TrainCar car)
        {
            if (installedWeapon) installedWeapon.gameObject.SetActive(true);
            var visual = installedWeapon && installedWeapon.Visual ? installedWeapon.Visual : null;
            // The car gets no muzzle when there is no weapon or the weapon has no visual.
            car.Muzzle = visual ? visual.Muzzle : null;
        }

        // The prefab is independent of its previous owner. Its (0, 0) local anchor
        // becomes this mount's socket; concrete weapon instances may then be rebalanced.
        public CannonWeapon InstallWeapon(CannonWeapon prefab, CannonSettings settingsOverride = null)
        {
            // Rejects a prefab that lacks a visual, animator or muzzle, or that has no settings
            // from either the override or the prefab. It returns null and leaves the current
            // weapon untouched.
            if (!prefab || !prefab.Visual || !prefab.Visual.WeaponAnimator || !prefab.Visual.Muzzle ||
                !(settingsOverride ? settingsOverride : prefab.Settings)) return null;
            // The clone is created under the socket, or under the mount itself when no socket is
            // set, before the old weapon is removed.
            CannonWeapon clone = Instantiate(prefab, Socket ? Socket : transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            if (settingsOverride)
                clone.Settings = settingsOverride;
            // RemoveWeapon clears installedWeapon, so the clone must be assigned after this call.
            RemoveWeapon();
            installedWeapon = clone;
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = gameObject.layer;
            clone.ResetForBattle();
            Refresh(GetComponent<TrainCar>());
            return clone;
        }

        public void RemoveWeapon()
        {
            CannonWeapon previous = installedWeapon;
            if (previous)
            {
                previous.ResetForBattle();
                previous.gameObject.SetActive(false);
            }
            installedWeapon = null;
            GetComponent<TrainCar>().Muzzle = null;
            if (previous)
            {
                // Destroy is deferred during play, while edit mode needs DestroyImmediate.
                if (Application.isPlaying) Destroy(previous.gameObject);
                else DestroyImmediate(previous.gameObject);
            }
        }

        /// <summary>
        /// A null replacement is allowed and just moves the current weapon to storage. A non-null
        /// replacement must be in a loaded scene rather than a prefab asset, must not already
        /// report a Mount, and must have settings, a visual, an animator and a muzzle. It returns
        /// false without changes when any check fails or when storage is missing.
        /// </summary>
        internal bool ExchangeStoredWeapon(CannonWeapon replacement, Transform storage,
            out CannonWeapon previous)
        {
            previous = null;
            if (!storage) return false;
            if (replacement && (!replacement.gameObject.scene.IsValid() || replacement.Mount ||
                !replacement.Settings || !replacement.Visual || !replacement.Visual.WeaponAnimator ||
                !replacement.Visual.Muzzle)) return false;
            previous = installedWeapon;
            if (previous)
            {
                previous.ResetForBattle();
                previous.gameObject.SetActive(false);
            }
            installedWeapon = null;
            GetComponent<TrainCar>().Muzzle = null;
            // The previous weapon stays inactive under storage and is handed back through the out
            // parameter instead of being destroyed.
            if (previous) previous.transform.SetParent(storage, false);
            installedWeapon = replacement;
            if (replacement)
            {
                replacement.transform.SetParent(Socket ? Socket : transform, false);
                replacement.transform.localPosition = Vector3.zero;
                replacement.transform.localRotation = Quaternion.identity;
                foreach (Transform t in replacement.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = gameObject.layer;
                replacement.ResetForBattle();
            }
            Refresh(GetComponent<TrainCar>());
            return true;
        }
    }
}
