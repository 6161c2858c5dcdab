// Stand-in for Unity's Rigidbody: no physics; its velocity is a plain value.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }
}
