using UnityEngine;

namespace HighSeatPlus.Crowd;

// A far player animating at ten steps a second. The Animator is disabled and updated by hand:
// while it is enabled it is sampled and written every frame, which is the cost this removes.
internal static class SteppedAnimator
{
    /// <summary>
    /// 0.1 s gives ten steps a second.
    /// </summary>
    internal const float StepSeconds = 0.1f;

    public static void Start(FarPlayer far)
    {
        Animator animator = far.Animator;
        // An animator that is off, inactive or uninitialized is left alone, and Stepping stays
        // false.
        if (far.Stepping || animator == null || !animator.isActiveAndEnabled || !animator.isInitialized)
        {
            return;
        }
        far.KeptState = animator.keepAnimatorStateOnDisable;
        far.WroteDefaults = animator.writeDefaultValuesOnDisable;
        // Otherwise the disable below would rewind every parameter and pose onto the defaults.
        animator.keepAnimatorStateOnDisable = true;
        animator.writeDefaultValuesOnDisable = false;
        animator.enabled = false;
        far.Stepping = true;
        // Pending starts between -0.1 and 0, so the first step lands 0.1-0.2 s later and players
        // step on different frames.
        far.Pending = -Random.value * StepSeconds;
    }

    public static void Step(FarPlayer far, float dt)
    {
        far.Pending += dt;
        if (far.Pending < StepSeconds)
        {
            return;
        }
        Animator animator = far.Animator;
        // If something else has enabled the animator, stepping is dropped and its flags are put
        // back. Simple stays true.
        if (animator == null || animator.enabled)
        {
            Release(far, animator);
            return;
        }
        if (animator.gameObject.activeInHierarchy)
        {
            // This advances by all the time gathered. At 60 fps, seven frames give about 0.117 s
            // in one update.
            animator.Update(far.Pending);
        }
        // While the object is inactive the gathered time is dropped, not carried over.
        far.Pending = 0f;
    }

    public static void Stop(FarPlayer far)
    {
        if (!far.Stepping)
        {
            return;
        }
        Animator animator = far.Animator;
        if (animator != null && !animator.enabled)
        {
            // This catches up on the time since the last step before the animator runs on its own
            // again.
            if (far.Pending > 0f && animator.gameObject.activeInHierarchy)
            {
                animator.Update(far.Pending);
            }
            animator.enabled = true;
        }
        Release(far, animator);
    }

    private static void Release(FarPlayer far, Animator animator)
    {
        far.Stepping = false;
        far.Pending = 0f;
        if (animator != null)
        {
            animator.keepAnimatorStateOnDisable = far.KeptState;
            animator.writeDefaultValuesOnDisable = far.WroteDefaults;
        }
    }
}
