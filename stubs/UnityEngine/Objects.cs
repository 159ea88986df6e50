// Stand-in for Unity's scene objects (GameObject, Component, MonoBehaviour, Transform, Camera,
// Renderer, MeshRenderer, Material): only the members the scripts, the host and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        public bool active = true;
        public Transform transform = new Transform();
        readonly List<Component> m_Components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            m_Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => (T)m_Components.Find(c => c is T);

        // Calls the method of that name, private ones too, on each MonoBehaviour, as Unity's player does.
        public void SendMessage(string methodName)
        {
            foreach (var c in m_Components.ToArray())
            {
                if (c is MonoBehaviour)
                {
                    // A MonoBehaviour without the method is skipped silently here, while Unity by
                    // default requires a receiver and logs an error when no component has the
                    // method.
                    c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
                }
            }
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Camera : Component { }

    public class Renderer : Component
    {
        public Material[] materials;
    }

    public class MeshRenderer : Renderer { }

    public class Transform
    {
        public Vector3 position;
        // Degrees.
        public Vector3 localEulerAngles;
        public Vector3 forward => Turn(new Vector3(0, 0, 1));
        public Vector3 right => Turn(new Vector3(1, 0, 0));

        Vector3 Turn(Vector3 v)
        {
            var r = localEulerAngles * (MathF.PI / 180);
            return Quaternion.EulerRotation(r.x, r.y, r.z) * v;
        }
    }

    public class Material
    {
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) => m_Textures.GetValueOrDefault(name);
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name) => m_Floats.GetValueOrDefault(name);
    }
}
