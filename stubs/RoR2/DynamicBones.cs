// Stand-in for the game's DynamicBone and DynamicBoneCollider (global namespace, as the game ships
// them). A DynamicBone turns the hierarchy under m_Root into a chain of particles, parents first,
// and steps it in its own LateUpdate as a verlet chain with gravity, then aims each parent at its
// child and moves the child; Update first puts the chain back in its rest pose, as an animation
// would. Colliders are data the plug-in reads; the stand-in's own step does not collide.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }

    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public float m_Damping = 0.1f;
    public float m_Elasticity = 0.1f;
    public float m_Stiffness = 0.1f;
    public float m_Radius;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<DynamicBoneCollider> m_Colliders;
    public FreezeAxis m_FreezeAxis;
    public bool m_DistantDisable;

    Vector3 m_LocalGravity;
    Vector3 m_ObjectMove;
    Vector3 m_ObjectPrevPosition;
    float m_ObjectScale = 1f;
    float m_Time;
    float m_Weight = 1f;
    bool m_DistantDisabled;
    List<Particle> m_Particles = new List<Particle>();

    class Particle
    {
        public Transform m_Transform;
        public int m_ParentIndex;
        public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius;
        public Vector3 m_EndOffset, m_Position, m_PrevPosition, m_InitLocalPosition;
        public Quaternion m_InitLocalRotation;
    }

    void Start()
    {
        if (m_Root != null) AppendParticles(m_Root, -1);
        m_ObjectPrevPosition = transform.position;
    }

    void AppendParticles(Transform b, int parentIndex)
    {
        m_Particles.Add(new Particle
        {
            m_Transform = b, m_ParentIndex = parentIndex, m_Damping = m_Damping, m_Elasticity = m_Elasticity,
            m_Stiffness = m_Stiffness, m_Radius = m_Radius, m_Position = b.position, m_PrevPosition = b.position,
            m_InitLocalPosition = b.localPosition, m_InitLocalRotation = b.localRotation
        });
        int index = m_Particles.Count - 1;
        foreach (Transform child in b) AppendParticles(child, index);
    }

    void OnEnable() => ResetParticlesPosition();

    void Update()
    {
        foreach (Particle p in m_Particles) p.m_Transform.SetLocalPositionAndRotation(p.m_InitLocalPosition, p.m_InitLocalRotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (m_DistantDisable) CheckDistance();
        if (m_Weight > 0f && !(m_DistantDisable && m_DistantDisabled)) UpdateDynamicBones(Time.deltaTime);
    }

    // Nothing to measure from here: the stand-in never turns a bone off by distance.
    void CheckDistance() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ResetParticlesPosition()
    {
        foreach (Particle p in m_Particles) p.m_Position = p.m_PrevPosition = p.m_Transform.position;
        m_ObjectPrevPosition = transform.position;
    }

    void UpdateDynamicBones(float t)
    {
        if (m_Root == null) return;
        m_ObjectScale = Mathf.Abs(transform.lossyScale.x);
        m_ObjectMove = transform.position - m_ObjectPrevPosition;
        m_ObjectPrevPosition = transform.position;
        int loops = 1;
        if (m_UpdateRate > 0f)
        {
            // Fixed steps at the update rate, at most 3 a frame.
            float period = 1f / m_UpdateRate;
            m_Time += t;
            loops = 0;
            while (m_Time >= period)
            {
                m_Time -= period;
                if (++loops >= 3) { m_Time = 0f; break; }
            }
        }
        for (int i = 0; i < loops; i++) Step();
        if (loops > 0) m_ObjectMove = Vector3.zero;
        for (int i = 1; i < m_Particles.Count; i++)
        {
            Particle p = m_Particles[i], parent = m_Particles[p.m_ParentIndex];
            if (parent.m_Transform.childCount <= 1)
            {
                Vector3 rest = p.m_Transform.position - parent.m_Transform.position;
                parent.m_Transform.rotation = Quaternion.FromToRotation(rest, p.m_Position - parent.m_Position) * parent.m_Transform.rotation;
            }
            p.m_Transform.position = p.m_Position;
        }
    }

    void Step()
    {
        Vector3 force = (m_Gravity + m_Force) * m_ObjectScale;
        foreach (Particle p in m_Particles)
        {
            if (p.m_ParentIndex < 0)
            {
                p.m_PrevPosition = p.m_Position;
                p.m_Position = p.m_Transform.position;
                continue;
            }
            Vector3 velocity = p.m_Position - p.m_PrevPosition;
            p.m_PrevPosition = p.m_Position;
            p.m_Position += velocity * (1f - p.m_Damping) + force;
        }
        for (int i = 1; i < m_Particles.Count; i++)
        {
            Particle p = m_Particles[i], parent = m_Particles[p.m_ParentIndex];
            // The rest offset from the simulated parent pulls the particle back; stiffness caps
            // how far it may stray from there, and the segment keeps its rest length.
            Vector3 offset = p.m_Transform.position - parent.m_Transform.position;
            float restLength = offset.magnitude;
            Vector3 target = parent.m_Position + offset;
            p.m_Position += (target - p.m_Position) * p.m_Elasticity;
            Vector3 delta = target - p.m_Position;
            float distance = delta.magnitude, maxDistance = restLength * (1f - p.m_Stiffness) * 2f;
            if (distance > maxDistance) p.m_Position += delta * ((distance - maxDistance) / distance);
            Vector3 fromParent = parent.m_Position - p.m_Position;
            float length = fromParent.magnitude;
            if (length > 0f) p.m_Position += fromParent * ((length - restLength) / length);
        }
    }
}

public partial class DynamicBoneCollider : MonoBehaviour
{
    public enum Direction { X, Y, Z }
    public enum Bound { Outside, Inside }

    public Vector3 m_Center;
    public float m_Radius = 0.5f;
    public float m_Height;
    public Direction m_Direction = Direction.Y;
    public Bound m_Bound;
}
