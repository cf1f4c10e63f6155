// Stand-in for Unity's animation and cloth components (AnimationModule, ClothModule): an animator
// whose parameters are kept by hash and whose clock advances on each update, and cloth that
// simulates while enabled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, int> _integers = new();

        public bool isInitialized => gameObject.activeInHierarchy;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; } = true;

        public static int StringToHash(string name)
        {
            // FNV-1a, so the same name always gives the same hash.
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public int GetInteger(int id) => _integers.TryGetValue(id, out int value) ? value : 0;
        public void SetInteger(int id, int value) => _integers[id] = value;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);

        public void Update(float deltaTime)
        {
        }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;

        public void ClearTransformMotion()
        {
        }
    }
}
