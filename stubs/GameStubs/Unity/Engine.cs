// Stand-in for Unity's player loop: keeps the live GameObjects, calls the components' Awake, Start,
// Update, LateUpdate, OnEnable, OnDisable and OnDestroy the way Unity does, and steps coroutines.
// One call to Frame is one frame; game time advances by Time.deltaTime with each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GameStubs
{
    public static class Engine
    {
        private static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        public static IReadOnlyList<GameObject> RootObjects => Roots;

        internal static void AddRoot(GameObject go) { if (!Roots.Contains(go)) Roots.Add(go); }
        internal static void RemoveRoot(GameObject go) => Roots.Remove(go);

        internal static void Attach(GameObject go, Component component)
        {
            component.m_gameObject = go;
            go.m_components.Add(component);
            if (go.activeInHierarchy && !(component is Transform)) Awake(component);
        }

        internal static void ReplaceTransform(GameObject go, Transform replacement)
        {
            Transform old = go.transform;
            replacement.m_gameObject = go;
            replacement.m_parent = old.m_parent;
            replacement.m_children.AddRange(old.m_children);
            foreach (Transform child in old.m_children) child.m_parent = replacement;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = replacement;
            go.m_components[0] = replacement;
        }

        private static void Awake(Component component)
        {
            if (!Awoken.Add(component)) return;
            Send(component, "Awake");
            if (component is Behaviour b && b.enabled) Send(component, "OnEnable");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToList()) if (!(c is Transform)) Awake(c);
            foreach (Transform child in go.transform.m_children.ToList()) AwakeTree(child.gameObject);
        }

        /// <summary>Takes an object out of the scene, as an asset: active, but not updated or awoken.</summary>
        public static void MakePrefab(GameObject go)
        {
            Roots.Remove(go);
            go.m_prefab = true;
            go.SetActiveSilently(false);
        }

        public static IEnumerable<Component> AllComponents()
        {
            var all = new List<Component>();
            foreach (GameObject root in Roots.ToList()) Collect(root, all);
            return all;
        }

        private static void Collect(GameObject go, List<Component> all)
        {
            all.AddRange(go.m_components.Where(c => !c.m_destroyed));
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, all);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Transform child in go.transform.m_children.ToList()) DestroyGameObject(child.gameObject);
            foreach (Component c in go.m_components.ToList()) DestroyComponent(c);
            go.m_destroyed = true;
            Transform parent = go.transform.m_parent;
            if (parent != null) parent.m_children.Remove(go.transform);
            else Roots.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (Awoken.Remove(c))
            {
                if (c is Behaviour b && b.enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }

            c.m_destroyed = true;
            Started.Remove(c);
            Coroutines.RemoveAll(r => r.m_owner == c);
        }

        /// <summary>A copy of a prefab: the same hierarchy, each component's fields copied.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(false);
            MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var transform = (Transform)memberwiseClone.Invoke(source.transform, null);
            transform.m_parent = null;
            transform.m_children = new List<Transform>();
            ReplaceTransform(copy, transform);
            foreach (Component c in source.m_components.Skip(1))
            {
                // The clone is a shallow field copy, so a field that points at an object inside
                // the source hierarchy still points at the source's object. Unity's Instantiate
                // remaps such references to the matching copies.
                var clone = (Component)memberwiseClone.Invoke(c, null);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
            }

            foreach (Transform child in source.transform.m_children) Clone(child.gameObject, copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.SetActive(source.activeSelf || source.m_prefab);
            return copy;
        }

        public static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!MessageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                MessageCache[(type, message)] = method;
            }

            if (method == null) return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                System.Console.WriteLine($"[Error  :   Unity] {type.Name}.{message}: {exception.InnerException}");
            }
        }

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { m_owner = owner, m_routine = routine };
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public static void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Remove(routine); }
        public static void StopCoroutines(MonoBehaviour owner) => Coroutines.RemoveAll(r => r.m_owner == owner);

        internal static IEnumerator InvokeLater(MonoBehaviour owner, string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            Send(owner, method);
        }

        /// <summary>
        /// Every WaitForSeconds is timed against Time.unscaledTime here, while Unity's waits in
        /// scaled time. Any other yielded value, a nested Coroutine included, just resumes on the
        /// next frame, whereas Unity waits for a nested coroutine to finish.
        /// </summary>
        private static void Step(Coroutine coroutine)
        {
            if (Time.unscaledTime < coroutine.m_resumeAt) return;
            bool more;
            try
            {
                more = coroutine.m_routine.MoveNext();
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("[Error  :   Unity] Coroutine failed: " + exception);
                more = false;
            }

            if (!more)
            {
                coroutine.m_done = true;
                Coroutines.Remove(coroutine);
            }
            else if (coroutine.m_routine.Current is WaitForSeconds wait)
            {
                coroutine.m_resumeAt = Time.unscaledTime + wait.m_seconds;
            }
        }

        /// <summary>One frame: Start for new components, Update, coroutines, LateUpdate; then time moves on.</summary>
        public static void Frame()
        {
            List<Component> live = AllComponents().Where(c => c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && Awoken.Contains(c)).ToList();
            foreach (Component c in live) if (!c.m_destroyed && Started.Add(c)) Send(c, "Start");
            foreach (Component c in live) if (!c.m_destroyed) Send(c, "Update");
            foreach (Coroutine coroutine in Coroutines.ToList())
                if (!coroutine.m_done && coroutine.m_owner != null && !coroutine.m_owner.m_destroyed) Step(coroutine);
            foreach (Component c in live) if (!c.m_destroyed) Send(c, "LateUpdate");
            Input.PressedThisFrame.Clear();
            Time.frameCount++;
            Time.unscaledTime += Time.deltaTime;
        }

        /// <summary>Quitting: every live object is destroyed, so each component's OnDestroy runs.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject root in Roots.ToList()) DestroyGameObject(root);
        }
    }
}
