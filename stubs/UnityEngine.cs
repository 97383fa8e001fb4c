// Stand-in for the Unity engine (UnityEngine.dll): a plain replacement, not the engine. It holds what the
// game's scripts call, and the engine's own loop (EngineLoop), which a host of the scripts drives.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogError(object message) { Console.Error.WriteLine(message); }
	}

	public class Object
	{
		public string name;
		public static void DontDestroyOnLoad(Object target) { }
	}

	public class Component : Object
	{
		public GameObject gameObject;
	}

	public class Transform : Component
	{
		internal readonly List<Transform> mChildren = new List<Transform>();
		private Transform mParent;
		public Transform parent
		{
			get { return mParent; }
			set
			{
				if (mParent != null) mParent.mChildren.Remove(this);
				mParent = value;
				if (value != null) value.mChildren.Add(this);
			}
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class GameObject : Object
	{
		private static readonly List<GameObject> mAll = new List<GameObject>();
		private readonly List<Component> mComponents = new List<Component>();
		public readonly Transform transform;

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this, name = name };
			lock (mAll) mAll.Add(this);
		}

		public T AddComponent<T>() where T : Component
		{
			T component = Activator.CreateInstance<T>();
			component.gameObject = this;
			component.name = name;
			mComponents.Add(component);
			if (component is MonoBehaviour) EngineLoop.Add(component as MonoBehaviour);
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return (T)mComponents.Find(c => c is T);
		}

		public T GetComponentInChildren<T>() where T : Component
		{
			T found = GetComponent<T>();
			for (int i = 0; found == null && i < transform.mChildren.Count; ++i)
			{
				found = transform.mChildren[i].gameObject.GetComponentInChildren<T>();
			}
			return found;
		}

		// An object by its name, or by the names of it and its parents as a path ("day/Post/post").
		public static GameObject Find(string name)
		{
			string[] path = name.Split('/');
			lock (mAll)
			{
				return mAll.Find(go =>
				{
					Transform t = go.transform;
					int i = path.Length - 1;
					for (; i >= 0 && t != null && t.gameObject.name == path[i]; --i) t = t.parent;
					return i < 0;
				});
			}
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Shader
	{
		private static readonly Dictionary<string, float> mGlobals = new Dictionary<string, float>();
		public static void SetGlobalFloat(string name, float value) { mGlobals[name] = value; }
		public static float GetGlobalFloat(string name) { float value; mGlobals.TryGetValue(name, out value); return value; }
	}

	public static class Mathf
	{
		public static float Clamp01(float value) { return value < 0 ? 0 : value > 1 ? 1 : value; }
		public static float Min(float a, float b) { return a < b ? a : b; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class RangeAttribute : Attribute
	{
		public RangeAttribute(float min, float max) { }
	}

	public class Texture2D : Object { }
	public class Mesh : Object { }
	public class Material : Object { }
	public struct Matrix4x4 { }

	public class LightmapData
	{
		public Texture2D lightmapColor;
		public Texture2D lightmapDir;
	}

	public static class LightmapSettings
	{
		public static LightmapData[] lightmaps = new LightmapData[0];
	}

	public static class Screen
	{
		public static int width { get; private set; } = 1280;
		public static int height { get; private set; } = 720;
		public static bool fullScreen { get; set; }
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public static class Application
	{
		// Quitting: each MonoBehaviour gets OnApplicationQuit; the host then ends the process.
		public static void Quit() { EngineLoop.Send("OnApplicationQuit"); }
	}

	// The engine's loop, which Unity runs itself and a host of the stand-in drives. Its thread is the main
	// thread: what other threads post to it (SynchronizationContext) runs at the start of the next frame.
	public static class EngineLoop
	{
		private static readonly List<MonoBehaviour> mBehaviours = new List<MonoBehaviour>();
		private static readonly HashSet<MonoBehaviour> mStarted = new HashSet<MonoBehaviour>();
		private static readonly MainThreadContext mMainThread = new MainThreadContext();

		internal static void Add(MonoBehaviour behaviour) { lock (mBehaviours) mBehaviours.Add(behaviour); }

		// One frame: time advances, posted work runs, then Start once and Update on each enabled MonoBehaviour.
		public static void Frame(float deltaTime)
		{
			SynchronizationContext.SetSynchronizationContext(mMainThread);
			Time.deltaTime = deltaTime;
			Time.frameCount++;
			mMainThread.Run();
			MonoBehaviour[] live;
			lock (mBehaviours) live = mBehaviours.FindAll(b => b.enabled).ToArray();
			foreach (MonoBehaviour behaviour in live)
			{
				if (mStarted.Add(behaviour)) Call(behaviour, "Start");
				Call(behaviour, "Update");
			}
		}

		internal static void Send(string message)
		{
			MonoBehaviour[] all;
			lock (mBehaviours) all = mBehaviours.ToArray();
			foreach (MonoBehaviour behaviour in all) Call(behaviour, message);
		}

		// As the engine does, a message is a method found by its name, private or public.
		private static void Call(MonoBehaviour behaviour, string message)
		{
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null) method.Invoke(behaviour, null);
		}

		private class MainThreadContext : SynchronizationContext
		{
			private readonly Queue<KeyValuePair<SendOrPostCallback, object>> mQueue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

			public override void Post(SendOrPostCallback d, object state)
			{
				lock (mQueue) mQueue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
			}

			internal void Run()
			{
				while (true)
				{
					KeyValuePair<SendOrPostCallback, object> work;
					lock (mQueue)
					{
						if (mQueue.Count == 0) return;
						work = mQueue.Dequeue();
					}
					work.Key(work.Value);
				}
			}
		}
	}
}
