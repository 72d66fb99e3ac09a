// Stand-in for BepInEx 5's plugin classes: the BepInPlugin attribute, BaseUnityPlugin with its Config
// file, Paths.ConfigPath (set by the host) and ThreadingHelper, which runs calls from other threads on
// the main thread at the next frame.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub lets the host set the path from outside; in BepInEx the setter is internal and
        /// the path comes from the game folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Only Config is built here. BepInEx's BaseUnityPlugin also gives each plugin a Logger and
        /// an Info, which this stub lacks.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                                   ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
    }

    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper s_instance;
        private readonly ConcurrentQueue<Action> m_queue = new();
        private int m_mainThread = Environment.CurrentManagedThreadId;

        public static ThreadingHelper Instance
        {
            get
            {
                if (!s_instance) s_instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                return s_instance;
            }
        }

        public static ISynchronizeInvoke SynchronizingObject => Instance;

        private void Awake() => m_mainThread = Environment.CurrentManagedThreadId;

        private void Update()
        {
            while (m_queue.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"[exception] {exception.InnerException ?? exception}");
                }
            }
        }

        public bool InvokeRequired => Environment.CurrentManagedThreadId != m_mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var result = new QueuedCall();
            m_queue.Enqueue(() =>
            {
                try
                {
                    result.Value = method.DynamicInvoke(args);
                }
                finally
                {
                    result.Finish();
                }
            });
            return result;
        }

        public object EndInvoke(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return ((QueuedCall)result).Value;
        }

        public object Invoke(Delegate method, object[] args) => InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);

        private sealed class QueuedCall : IAsyncResult
        {
            private readonly ManualResetEvent m_done = new(false);

            internal object Value;

            internal void Finish() => m_done.Set();

            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => m_done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => m_done.WaitOne(0);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX, which BepInEx ships, has UnpatchSelf; Lib.Harmony names it UnpatchAll(id).</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
