// Engine stand-in: the player. It runs the frame loop (lifecycle, coroutines, end-of-frame
// destruction), reads typed input one line a frame and prints a text "screen" for `show`.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        static volatile bool endOfInput;
        static Action<string> lineConsumer;
        static float waitUntil;
        static List<GameObject> shown = new List<GameObject>();
        static bool quitRequested, focusSent, typedInput;

        /// <summary>True once Application.Quit has been carried out.</summary>
        static bool HasQuit;

        internal static void RequestQuit() { quitRequested = true; }

        /// <summary>Runs frames until the program quits; with readInput, typed lines drive it and the end of input quits.</summary>
        public static void Run(bool readInput)
        {
            // Each line goes out in one write, so a renderer sharing the console never splits it.
            Console.SetOut(new System.IO.StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 1 << 16) { AutoFlush = true });
            if (readInput)
            {
                var reader = new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null) typed.Enqueue(line);
                    endOfInput = true;
                }) { IsBackground = true };
                reader.Start();
            }
            typedInput = readInput;
            while (!HasQuit)
            {
                var begin = Time.realtimeSinceStartup;
                Frame();
                var rest = 1f / 60f - (Time.realtimeSinceStartup - begin);
                if (rest > 0) Thread.Sleep((int)(rest * 1000));
            }
        }

        /// <summary>One frame: Start, Update, coroutines, then what was destroyed during it.</summary>
        public static void Frame()
        {
            HasQuit = false;
            Time.NextFrame();
            Networking.UnityWebRequest.Publish();
            if (!focusSent)
            {
                focusSent = true;
                foreach (var mb in Behaviours()) Call(mb, "OnApplicationFocus", true);
            }
            foreach (var mb in Behaviours().Where(b => b.enabled && !b.started))
            {
                mb.started = true;
                if (Call(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            // Typed input arrives with the Update phase, as the engine's input events do.
            if (typedInput && Time.realtimeSinceStartup >= waitUntil)
            {
                if (typed.TryDequeue(out var line)) Command(line);
                else if (endOfInput) Application.Quit();
            }
            // Update is the only per-frame message sent. Unity also calls FixedUpdate and
            // LateUpdate, which no behaviour receives in this stub.
            foreach (var mb in Behaviours().Where(b => b.enabled && b.started)) Call(mb, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.Ready()) c.Step();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var o in pendingDestroy.ToArray()) DestroyNow(o);
            pendingDestroy.Clear();
            Input.EndFrame();
            if (quitRequested)
            {
                quitRequested = false;
                foreach (var mb in Behaviours()) Call(mb, "OnApplicationQuit");
                foreach (var go in roots.ToArray()) DestroyNow(go);
                coroutines.Clear();
                focusSent = false;
                lineConsumer = null;
                HasQuit = true;
            }
        }

        /// <summary>Loads a scene: every root is active before the first Awake runs, in the roots' order.</summary>
        public static void Load(IEnumerable<GameObject> sceneRoots)
        {
            var list = sceneRoots.ToList();
            foreach (var go in list) go.active = true;
            foreach (var go in list) ActivationChanged(go, false);
        }

        /// <summary>Hands the next typed line to consumer instead of treating it as a command.</summary>
        public static void TakeNextLine(Action<string> consumer) { lineConsumer = consumer; }

        /// <summary>Carries out one typed line.</summary>
        static void Command(string line)
        {
            if (lineConsumer != null)
            {
                var consumer = lineConsumer;
                lineConsumer = null;
                Guard(() => consumer(line.Trim()));
                return;
            }
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string verb = parts[0].ToLowerInvariant();
            switch (verb)
            {
                case "show": foreach (var row in Show().Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine(row); return;
                case "quit": Application.Quit(); return;
                case "wait":
                    if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        waitUntil = Time.realtimeSinceStartup + seconds;
                    return;
                case "key":
                    if (parts.Length > 1 && Enum.TryParse<KeyCode>(parts[1], true, out var key)) Input.Press(key);
                    else Console.WriteLine("no such key");
                    return;
                case "joysticks": Input.SetJoystickNames(line.Trim().Substring(verb.Length).Trim()); return;
            }
            if (verb != "click" && verb != "type" && verb != "hover" && verb != "unhover")
            {
                Console.WriteLine("commands: show, click X, type X TEXT, hover X, unhover X, key NAME, joysticks NAME,..., wait SECONDS, quit");
                return;
            }
            var target = parts.Length > 1 ? Find(parts[1]) : null;
            if (target == null) return;
            if (verb == "click") Guard(() => Click(target));
            else if (verb == "type")
            {
                var field = target.GetComponent<InputField>();
                if (field == null) { Console.WriteLine("not an input field"); return; }
                field.text = parts.Length > 2 ? parts[2] : string.Empty;
                Guard(() => field.onEndEdit.Invoke(field.text));
            }
            else
            {
                foreach (var c in target.components.Where(c => c.GetType().GetInterface("IHoverable") != null))
                    Guard(() => c.GetType().GetMethod(verb == "hover" ? "OnHoverEnter" : "OnHoverExit").Invoke(c, null));
            }
        }

        static void Click(GameObject target)
        {
            var button = target.GetComponent<Button>();
            var toggle = target.GetComponent<Toggle>();
            if (button != null && button.interactable) button.onClick.Invoke();
            else if (toggle != null && toggle.interactable) toggle.isOn = !toggle.isOn;
            else Console.WriteLine("nothing to click on " + target.name);
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static GameObject Find(string key)
        {
            if (int.TryParse(key, out var n))
            {
                if (n >= 1 && n <= shown.Count && shown[n - 1] && shown[n - 1].activeInHierarchy) return shown[n - 1];
                Console.WriteLine("no object " + n + " on the last show");
                return null;
            }
            var found = AllObjects(false).Where(go => go.name == key || Path(go) == key || Path(go).EndsWith("/" + key)).ToList();
            if (found.Count == 1) return found[0];
            Console.WriteLine(found.Count == 0 ? "nothing named " + key : found.Count + " objects named " + key + "; use a number from show");
            return null;
        }

        static string Path(GameObject go)
        {
            return go.transform.parent == null ? go.name : Path(go.transform.parent.gameObject) + "/" + go.name;
        }

        /// <summary>The active objects that show something, numbered, indented by depth.</summary>
        public static string Show()
        {
            shown = new List<GameObject>();
            var sb = new StringBuilder();
            foreach (var root in roots.ToArray()) ShowTree(root, 0, sb);
            return sb.ToString();
        }

        static bool ShowTree(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return false;
            var mine = Describe(go);
            var below = new StringBuilder();
            int index = shown.Count;
            shown.Add(go);
            bool any = false;
            foreach (var child in go.transform.children.ToArray()) any |= ShowTree(child.gameObject, depth + 1, below);
            if (mine.Length == 0 && !any) { shown.RemoveAt(index); return false; }
            sb.Append(new string(' ', depth * 2)).Append(index + 1).Append(". ").Append(go.name).Append(mine).Append('\n').Append(below);
            return true;
        }

        static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            foreach (var c in go.components)
            {
                switch (c)
                {
                    case InputField f: sb.Append(" [input] \"").Append(f.text).Append('"'); break;
                    case Text t when t.enabled: sb.Append(" \"").Append((t.text ?? string.Empty).Replace("\n", " / ")).Append('"'); break;
                    case Toggle t: sb.Append(t.isOn ? " [toggle on]" : " [toggle off]"); break;
                    case Button b: sb.Append(b.interactable ? " [button]" : " [button disabled]"); break;
                    case Image i when i.type == Image.Type.Filled: sb.Append(" fill ").Append(i.fillAmount.ToString("0.00", CultureInfo.InvariantCulture)); break;
                    case RawImage r when r.texture != null: sb.Append(" image ").Append(r.texture.width).Append('x').Append(r.texture.height); break;
                    case ScrollRect s when s.content != null && s.content.anchoredPosition.y != 0: sb.Append(" scrolled ").Append(s.content.anchoredPosition.y.ToString("0", CultureInfo.InvariantCulture)); break;
                    case CanvasGroup g when g.alpha < 1: sb.Append(" alpha ").Append(g.alpha.ToString("0.00", CultureInfo.InvariantCulture)); break;
                }
            }
            return sb.ToString();
        }

        internal static IEnumerable<GameObject> AllObjects(bool includeInactive)
        {
            var stack = new Stack<GameObject>(roots.AsEnumerable().Reverse());
            while (stack.Count > 0)
            {
                var go = stack.Pop();
                if (go.destroyed || (!includeInactive && !go.active)) continue;
                yield return go;
                for (int i = go.transform.children.Count - 1; i >= 0; i--) stack.Push(go.transform.children[i].gameObject);
            }
        }

        static List<MonoBehaviour> Behaviours()
        {
            return AllObjects(false).SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(mb => !mb.destroyed && mb.awoken).ToList();
        }

        /// <summary>Calls a lifecycle method found by name, logging an exception as the engine does.</summary>
        internal static object Call(MonoBehaviour mb, string method, params object[] args)
        {
            if (mb.destroyed) return null;
            var key = (mb.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var t = mb.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args.Select(a => a.GetType()).ToArray(), null);
                methods[key] = info;
            }
            if (info == null) return null;
            try { return info.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabled && !mb.enableCalled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.enableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (mb.enableCalled)
            {
                mb.enableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Awaken(mb);
            else Disable(mb);
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool isActive = go.activeInHierarchy;
            if (wasActive == isActive) return;
            var subtree = new List<GameObject>();
            Collect(go, subtree);
            foreach (var mb in subtree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
            {
                if (isActive) { if (mb.gameObject.activeInHierarchy) Awaken(mb); }
                else
                {
                    Disable(mb);
                    foreach (var c in mb.coroutines) c.done = true;
                }
            }
        }

        static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, list);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var subtree = new List<GameObject>();
                Collect(go, subtree);
                foreach (var mb in subtree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                {
                    Disable(mb);
                    if (mb.awoken) Call(mb, "OnDestroy");
                }
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                else roots.Remove(go);
                foreach (var g in subtree)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) DestroyComponent(c);
                }
            }
            else if (obj is Component component)
            {
                // Destroying a Transform silently does nothing here, while Unity refuses with a
                // logged error.
                if (component is Transform) return;
                if (component is MonoBehaviour mb)
                {
                    Disable(mb);
                    if (mb.awoken) Call(mb, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
                DestroyComponent(component);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) foreach (var co in mb.coroutines) co.done = true;
        }

        /// <summary>Copies an object tree; references to objects inside the tree point into the copy.</summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                foreach (var field in SerializedFields(from.GetType()))
                    field.SetValue(pair.Value, Remap(field.GetValue(from), map));
            }
            copy.transform.Attach(parent);
            ActivationChanged(copy, false);
            return copy;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, false) { active = original.active };
            map[original] = copy;
            map[original.transform] = copy.transform;
            var rt = (RectTransform)copy.transform;
            rt.anchoredPosition = ((RectTransform)original.transform).anchoredPosition;
            rt.sizeDelta = ((RectTransform)original.transform).sizeDelta;
            foreach (var c in original.components.Where(c => !(c is Transform)))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Events.UnityEventBase e: return e.CloneFor(o => Remap(o, map));
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                // A List or an instance of a plain serializable class falls through here, so the
                // original and the copy share it. Unity's serializer gives the copy its own
                // separate instance.
                default: return value;
            }
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }
    }
}
