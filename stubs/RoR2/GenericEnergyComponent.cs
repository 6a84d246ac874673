// Stand-in for the game's RoR2.GenericEnergyComponent: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GenericEnergyComponent : NetworkBehaviour
    {
        public float chargeRate;
        private float _energy;
        private float _capacity;

        public float energy
        {
            get => _energy;
            set => _energy = Mathf.Clamp(value, 0f, _capacity);
        }

        public float capacity
        {
            get => _capacity;
            set
            {
                _capacity = value;
                // Setting capacity re-runs the energy setter, so stored energy is clamped into the
                // new range: energy 8 with capacity lowered to 5 leaves 5. This stub has no update
                // loop, so chargeRate never refills energy as it does in the game.
                energy = _energy;
            }
        }

        public float normalizedEnergy => _capacity == 0f ? 0f : _energy / _capacity;

        public bool TakeEnergy(float amount)
        {
            if (amount > _energy) return false;
            energy -= amount;
            return true;
        }
    }
}
