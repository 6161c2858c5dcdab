// Stand-in for the members of Unity's Renderer, Camera and Plane that the Dynamic Bones part
// uses; other parts declare more of these types. Whether a renderer is on screen is a plain
// field the host sets, as the engine's culling would.
namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool isVisible;
    }

    public partial class Camera : Behaviour
    {
        // The first enabled camera tagged MainCamera, as Unity finds it.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                    if (camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }
    }

    public partial struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public void SetNormalAndPosition(Vector3 inNormal, Vector3 inPoint)
        {
            normal = Vector3.Normalize(inNormal);
            distance = -Vector3.Dot(normal, inPoint);
        }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }
}
