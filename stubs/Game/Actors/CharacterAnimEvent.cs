// Stand-in for the game's CharacterAnimEvent: the animation side of a character, which paces its attacks by the animator's speed each fixed step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        if (m_animator == null)
        {
            m_animator = gameObject.AddComponent<Animator>();
        }
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>Advances the character's attack by the animator's pace.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null || m_animator == null)
        {
            return;
        }
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null)
        {
            humanoid.UpdateAttack(fixedDeltaTime, m_animator.speed);
        }
    }
}
