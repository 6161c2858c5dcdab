// Stand-in for the part of Unity's Matrix4x4 that the Dynamic Bones simulation uses.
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
}
