// Plain stand-in for the Unity engine (assembly UnityEngine), not the engine: only the types and
// members this project calls, so that its code builds and runs outside Unity. The host example
// plays the engine's part: it creates GameObjects, adds components, advances Time.time and sends
// the messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every object made stays findable, as if it were loaded in the scene or the resources; of
        // two with one name, the newer is the asset.
        private static readonly List<Object> Loaded = new List<Object>();

        public Object()
        {
            Loaded.Add(this);
        }

        public virtual string name { get; set; }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Loaded.Where(type.IsInstanceOfType).ToArray();
        }

        internal static Object FindNamed(string name, Type type)
        {
            return Loaded.LastOrDefault(o => o.name == name && type.IsInstanceOfType(o));
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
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

    public class Texture : Object
    {
        // What the texture shows; Graphics.Blit copies it.
        public Color[] Pixels = new Color[0];
    }

    public class RenderTexture : Texture
    {
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.Pixels = (Color[])source.Pixels.Clone();
        }
    }

    public class Collision
    {
    }

    public class ControllerColliderHit
    {
    }

    public class BitStream
    {
    }

    public struct NetworkPlayer
    {
    }

    public struct NetworkMessageInfo
    {
    }

    public enum NetworkDisconnection
    {
        LostConnection,
        Disconnected
    }

    public enum NetworkConnectionError
    {
        NoError
    }

    public enum MasterServerEvent
    {
        RegistrationSucceeded
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public override string ToString()
        {
            return $"({x:F1}, {y:F1})";
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public override string ToString()
        {
            return $"({x:F1}, {y:F1}, {z:F1})";
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public override string ToString()
        {
            return $"({x:F1}, {y:F1}, {z:F1}, {w:F1})";
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public override string ToString()
        {
            return $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public override string ToString()
        {
            return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Unity marks a warning by its log type; this stub instead writes it to the console with a
        /// "Warning: " prefix, which BrainTests matches.
        /// </summary>
        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        /// <summary>
        /// The context is ignored; Unity uses it to highlight that object in the editor.
        /// </summary>
        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        // Set by the host, which advances it one frame at a time.
        public static float time { get; set; }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer,
        IPhonePlayer
    }

    public static class Application
    {
        /// <summary>
        /// Always LinuxPlayer here, whatever machine runs it; Unity reports the platform actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    public static class Resources
    {
        /// <summary>
        /// Unity loads by path from a Resources folder; this stub ignores folders and returns the
        /// most recently made object with exactly that name and type, or null.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            return Object.FindNamed(path, systemTypeInstance);
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;

        // A plain measure: each character takes 0.6 of the font size, bold 0.65.
        public Vector2 CalcSize(GUIContent content)
        {
            var advance = fontSize * (fontStyle == FontStyle.Bold ? 0.65f : 0.6f);
            return new Vector2(content.text.Length * advance, fontSize);
        }
    }
}
