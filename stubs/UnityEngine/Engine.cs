// Stand-in for Unity's player loop and renderer: the host (examples/VamHost) drives it.
// Init sets the game folder, Frame runs one frame of the life cycle, Quit ends the player,
// ScreenText is the stand-in renderer (the text the active UI shows), Click and PressKeys are the user.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> All = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<KeyCode> Pressed = new List<KeyCode>();

        public static void Init(string vamFolder)
        {
            Application.dataPath = Path.Combine(Path.GetFullPath(vamFolder), "VaM_Data");
        }

        /// <summary>Keys held (and pressed) during the next frame.</summary>
        public static void PressKeys(params KeyCode[] keys) { Pressed.AddRange(keys); }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, then the frame's destructions.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            float now = Time.realtimeSinceStartup;
            Time.deltaTime = Time.frameCount == 1 ? 0.016f : now - Time.lastFrame;
            Time.lastFrame = now;
            Time.time = now;
            foreach (var k in Pressed) Input.Held.Add(k);
            Pressed.Clear();

            var live = Behaviours();
            foreach (var b in live)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (var b in live)
            {
                if (!(b is MonoBehaviour mb)) continue;
                foreach (var co in mb.coroutines.ToArray())
                    if (mb.gameObject.activeInHierarchy && !mb.destroyed) co.Step();
                mb.coroutines.RemoveAll(c => c.done);
            }
            foreach (var b in live) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
            FlushDestroy();
            Input.Held.Clear();
        }

        /// <summary>OnApplicationQuit on every behaviour, then everything is destroyed.</summary>
        public static void Quit()
        {
            foreach (var b in Behaviours()) Call(b, "OnApplicationQuit");
            foreach (var go in All.ToArray()) if (!go.destroyed && go.transform.parent == null) Destroy(go, true);
            FlushDestroy();
        }

        /// <summary>The stand-in renderer: the text of every active Text under an active canvas, in hierarchy order.</summary>
        public static List<string> ScreenText()
        {
            var lines = new List<string>();
            foreach (var c in ActiveUi())
                if (c is Text t && !string.IsNullOrEmpty(t.text)) lines.Add(t.text);
            return lines;
        }

        /// <summary>A click on the active Button or Toggle whose label shows that text.</summary>
        public static bool Click(string label)
        {
            foreach (var c in ActiveUi())
            {
                var s = c as Selectable;
                if (s == null || !s.interactable) continue;
                var text = s.GetComponentInChildren<Text>();
                if (text == null || text.text == null || text.text.Trim() != label.Trim()) continue;
                if (s is Button b) b.onClick.Invoke();
                else if (s is Toggle tg) tg.isOn = !tg.isOn;
                else continue;
                return true;
            }
            return false;
        }

        private static IEnumerable<Component> ActiveUi()
        {
            foreach (var root in Roots())
                foreach (var c in Walk(root.transform, false))
                {
                    if (c is Behaviour b && !b.enabled) continue;
                    var canvas = c.GetComponentInParent<Canvas>();
                    if (canvas == null || !canvas.enabled) continue;
                    yield return c;
                }
        }

        private static List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (var go in All) if (!go.destroyed && go.transform.parent == null) roots.Add(go);
            return roots;
        }

        private static List<Behaviour> Behaviours()
        {
            var list = new List<Behaviour>();
            foreach (var go in All.ToArray())
                if (!go.destroyed)
                    foreach (var c in go.components.ToArray()) if (c is Behaviour b && !b.destroyed) list.Add(b);
            return list;
        }

        internal static void Register(GameObject go) { All.Add(go); }

        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var go in All.ToArray())
            {
                if (go.destroyed) continue;
                // A GameObject of the asked type is yielded even when inactive, so
                // FindObjectsOfType<GameObject> includes inactive objects here; Unity's
                // FindObjectsOfType leaves inactive objects out.
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static IEnumerable<Component> Walk(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            foreach (var c in t.gameObject.components.ToArray()) if (!c.destroyed) yield return c;
            foreach (var child in t.children.ToArray())
                foreach (var c in Walk(child, includeInactive)) yield return c;
        }

        internal static void ComponentAdded(Component c) { if (c is Behaviour b) Sync(b); }
        internal static void EnabledChanged(Behaviour b) { Sync(b); }

        internal static void ActivationChanged(GameObject go)
        {
            foreach (var c in Walk(go.transform, true)) if (c is Behaviour b) Sync(b);
        }

        // Awake once the object is active; OnEnable / OnDisable as the behaviour becomes (in)active.
        private static void Sync(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; Call(b, "Awake"); }
            bool on = b.awoken && b.isActiveAndEnabled;
            if (on && !b.onEnabled) { b.onEnabled = true; Call(b, "OnEnable"); }
            else if (!on && b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
        }

        internal static void Destroy(Object obj, bool immediate)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (!immediate) { if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj); return; }
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject, true);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Destroy(c, true);
                go.transform.SetParent(null);
                go.transform.destroyed = true;
                go.destroyed = true;
                All.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp is Behaviour b)
                {
                    if (b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
                    if (b.awoken) Call(b, "OnDestroy");
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
                comp.destroyed = true;
                comp.gameObject.components.Remove(comp);
            }
            else obj.destroyed = true;
        }

        private static void FlushDestroy()
        {
            var list = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var o in list) Destroy(o, true);
        }

        internal static Object Instantiate(Object original)
        {
            if (original is GameObject go) return CloneTree(go);
            if (original is Component c)
            {
                var clone = CloneTree(c.gameObject);
                return clone.components[c.gameObject.components.IndexOf(c)];
            }
            var copy = (Object)Clone(original);
            copy.destroyed = false;
            return copy;
        }

        private static GameObject CloneTree(GameObject original)
        {
            var map = new Dictionary<object, object>();
            var root = CloneObject(original, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component comp) Remap(comp, map);
            foreach (var c in Walk(root.transform, true)) if (c is Behaviour b) Sync(b);
            return root;
        }

        private static GameObject CloneObject(GameObject original, Dictionary<object, object> map)
        {
            var go = new GameObject(original.name);
            go.activeSelfFlag = original.activeSelfFlag;
            go.layer = original.layer;
            go.tag = original.tag;
            map[original] = go;
            if (original.transform is RectTransform) go.AddComponent(typeof(RectTransform));
            CopyFields(original.transform, go.transform);
            map[original.transform] = go.transform;
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included;
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // defaults, so a clone here can carry state that a Unity clone would not.
                var copy = (Component)Clone(c);
                copy.gameObjectRef = go;
                if (copy is Behaviour b) { b.awoken = false; b.started = false; b.onEnabled = false; }
                if (copy is MonoBehaviour mb)
                    typeof(MonoBehaviour).GetField("coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mb, new List<Coroutine>());
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in original.transform.children)
                CloneObject(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        // Copies the transform's own values (position, anchors...), not its place in the hierarchy.
        private static void CopyFields(Transform from, Transform to)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.Name != "parentRef" && f.Name != "children" && !f.IsInitOnly && f.DeclaringType.IsInstanceOfType(to))
                        f.SetValue(to, f.GetValue(from));
        }

        // References inside the cloned tree point at the clones; runtime listeners are not copied.
        private static void Remap(Component c, Dictionary<object, object> map)
        {
            if (c is Transform) return;
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    var v = f.GetValue(c);
                    if (v == null) continue;
                    object mapped;
                    if (v is Object && map.TryGetValue(v, out mapped)) f.SetValue(c, mapped);
                    else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                }
        }

        private static object Clone(object o)
        {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
        }

        private static void Call(Behaviour b, string method)
        {
            var key = (b.GetType(), method);
            MethodInfo m;
            if (!Methods.TryGetValue(key, out m))
            {
                for (var t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (r is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
