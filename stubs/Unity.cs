// Stand-in for the Unity engine: objects with a name, a scale, children and components, copied and destroyed the
// way the plug-in relies on. Nothing is rendered; only the members that src/ and the game stand-in use are here.
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private string objectName = "";
    private bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }

    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            gameObject.components.ForEach(Destroy);
            gameObject.children.ForEach(Destroy);
        }
        else
        {
            // A destroyed component stays in its object's list, so GetComponent still finds it.
            // Unity removes it.
            Invoke(obj, "OnDestroy");
        }
        // Marks the object destroyed at once. Unity delays destruction to the end of the frame.
        obj.destroyed = true;
    }

    /// <summary>Copies an object with its children and components; fields that hold references stay shared.</summary>
    public static GameObject Instantiate(GameObject original)
    {
        GameObject copy = new(original.name);
        copy.transform.localScale = original.transform.localScale;
        foreach (Component component in original.components)
        {
            // A shallow copy, so arrays and plain class objects stay shared with the original.
            // Unity gives the copy its own serialized arrays and classes and adds "(Clone)" to its
            // name.
            Component clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            copy.components.Add(clone);
        }
        copy.children.AddRange(original.children.Select(Instantiate));
        return copy;
    }

    internal static void Invoke(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = [];
    internal readonly List<GameObject> children = [];

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        Invoke(component, "Awake");
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        [.. components.OfType<T>(), .. children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive))];
}

public class Component : Object
{
    public GameObject gameObject;

    public override string name { get => gameObject.name; set => gameObject.name = value; }
}

public sealed class Transform : Component
{
    public Vector3 localScale = new(1f, 1f, 1f);
}

public class Behaviour : Component;

public class MonoBehaviour : Behaviour;

public sealed class Light : Behaviour
{
    public float intensity = 1f;
    public float range = 10f;
}

public enum ParticleSystemScalingMode
{
    Shape
}

public sealed class ParticleSystem : Component
{
    private ParticleSystemScalingMode scalingMode;
    private float startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startSpeed = 1f;
    private bool startSize3D;

    public MainModule main => new(this);

    /// <summary>Reads and writes the settings of the system it came from.</summary>
    public struct MainModule(ParticleSystem system)
    {
        public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
        public float startSizeXMultiplier { get => system.startSizeX; set => system.startSizeX = value; }
        public float startSizeYMultiplier { get => system.startSizeY; set => system.startSizeY = value; }
        public float startSizeZMultiplier { get => system.startSizeZ; set => system.startSizeZ = value; }
        public bool startSize3D { get => system.startSize3D; set => system.startSize3D = value; }
        public float startSpeedMultiplier { get => system.startSpeed; set => system.startSpeed = value; }
    }
}

public struct Vector3(float x, float y, float z)
{
    public float x = x;
    public float y = y;
    public float z = z;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
}

public static class Mathf
{
    public static float Sqrt(float f) => MathF.Sqrt(f);

    public static float Min(float a, float b) => MathF.Min(a, b);
}
