// Stand-in for Unity's animation and cloth components (AnimationModule, ClothModule): an animator
// whose parameters are kept by hash and whose clock advances on each update (by the engine once a
// frame while it is enabled, only by Update while it is disabled), and cloth that simulates while
// enabled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly List<Animator> Animators = new();
        private readonly Dictionary<int, int> _integers = new();

        public Animator() { Animators.Add(this); }

        // Stand-in only, to make evaluation visible: the animator's own clock and how many times it
        // was evaluated.
        public float time { get; private set; }
        public int updateCount { get; private set; }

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

        public void Update(float deltaTime)
        {
            time += deltaTime;
            updateCount++;
        }

        // The engine's own pass, once a frame after the behaviours' Update: every enabled animator
        // on an active object is evaluated.
        internal static void EvaluateAll(float deltaTime)
        {
            foreach (Animator animator in Animators.ToArray())
                if (animator != null && animator.isActiveAndEnabled) animator.Update(deltaTime);
        }

        internal override void Destroyed()
        {
            Animators.Remove(this);
            base.Destroyed();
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
