// Stand-in for the parts of Unity's Matrix4x4, Plane and Renderer that the Dynamic Bones part
// uses. Whether a renderer is on screen is a plain field the host sets, as the engine's culling
// would.
namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x;
            this[1, index] = column.y;
            this[2, index] = column.z;
            this[3, index] = column.w;
        }
    }

    public partial class Renderer
    {
        public bool isVisible;
    }

    public partial struct Plane
    {
        public void SetNormalAndPosition(Vector3 inNormal, Vector3 inPoint)
        {
            normal = Vector3.Normalize(inNormal);
            distance = -Vector3.Dot(normal, inPoint);
        }
    }
}
