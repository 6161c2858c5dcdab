// Stand-in for the game parts that the small game patches change: the morgue's run history,
// missiles and daggers that follow a target while it has a health component, and the Jailer and
// Tar tethers that pull a target through its character motor or else its rigidbody.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class RunReport
    {
        public string text;
    }

    public static partial class MorgueManager
    {
        public partial class HistoryFileInfo
        {
            public string filePath;

            // Reads the report's file each time; null when it cannot be read.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public RunReport LoadRunReport() => File.Exists(filePath) ? new RunReport { text = File.ReadAllText(filePath) } : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddRunReportToHistory(RunReport runReport) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnforceHistoryLimit() { }
    }

    public partial class CharacterMotor
    {
        public Vector3 velocity;
    }

    public partial class DaggerController : MonoBehaviour
    {
        public Transform target;

        // A target whose health component is gone is dropped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (target && !target.GetComponent<HealthComponent>()) target = null;
        }
    }

    public partial class JailerTetherController : MonoBehaviour
    {
        public GameObject targetRoot;
        public Vector3 pull;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (!targetRoot) return;
            CharacterMotor motor = targetRoot.GetComponent<CharacterMotor>();
            if (motor) motor.velocity += pull;
            else
            {
                Rigidbody body = targetRoot.GetComponent<Rigidbody>();
                if (body) body.velocity += pull;
            }
        }
    }

    public partial class TarTetherController : MonoBehaviour
    {
        public GameObject targetRoot;
        public Vector3 pull;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (!targetRoot) return;
            CharacterMotor motor = targetRoot.GetComponent<CharacterMotor>();
            if (motor) motor.velocity += pull;
            else
            {
                Rigidbody body = targetRoot.GetComponent<Rigidbody>();
                if (body) body.velocity += pull;
            }
        }
    }
}

namespace RoR2.Projectile
{
    public partial class MissileController : MonoBehaviour
    {
        public Transform target;

        // A target whose health component is gone is dropped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (target && !target.GetComponent<HealthComponent>()) target = null;
        }
    }
}
