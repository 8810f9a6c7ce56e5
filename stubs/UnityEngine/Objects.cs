// A stand-in for the Unity engine: game objects, their components and the transform hierarchy.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();

        public string name;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Setting it moves this transform to the end of the new parent's children.
        /// </summary>
        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?._children.Remove(this);
                // Local position, rotation and scale keep their values, unlike Unity's parent
                // setter, which adjusts them to keep the world pose.
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    }

    /// <summary>
    /// main is a settable static that stays null until set, unlike Unity's read-only Camera.main,
    /// which finds the enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Component
    {
        /// <summary>
        /// The camera tagged MainCamera; the scene sets it.
        /// </summary>
        public static Camera main { get; set; }

        public float fieldOfView = 60;
    }

    public class AudioSource : Component
    {
        /// <summary>
        /// The playback position in seconds.
        /// </summary>
        public float time;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
