// Engine stand-in: UnityEngine.Events and UnityEngine.UI as the program's scripts call them.
// Persistent listeners are the ones the engine's editor would wire: they are copied (and
// retargeted) by Instantiate, and RemoveAllListeners leaves them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        class PersistentCall
        {
            public Delegate call;
            public object[] args;
        }

        List<PersistentCall> persistent = new List<PersistentCall>();
        protected List<Delegate> runtime = new List<Delegate>();

        public void RemoveAllListeners() { runtime.Clear(); }

        /// <summary>As the editor wires it: a method of a scene object, with the event's argument.</summary>
        public void AddPersistentListener(Delegate call) { persistent.Add(new PersistentCall { call = call }); }

        /// <summary>As the editor wires it: a method of a scene object, with a fixed argument.</summary>
        public void AddPersistentListener<T>(UnityAction<T> call, T argument) { persistent.Add(new PersistentCall { call = call, args = new object[] { argument } }); }

        protected void InvokeAll(object[] args)
        {
            foreach (var p in persistent.ToArray()) Call(p.call, p.args ?? args);
            foreach (var d in runtime.ToArray()) Call(d, args);
        }

        static void Call(Delegate d, object[] args)
        {
            try { d.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal UnityEventBase CloneFor(Func<Object, object> remap)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.runtime = new List<Delegate>();
            copy.persistent = persistent.Select(p => new PersistentCall
            {
                call = p.call.Target is Object target ? Delegate.CreateDelegate(p.call.GetType(), remap(target), p.call.Method) : p.call,
                args = p.args
            }).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { runtime.Add(call); }
        public void AddPersistentListener(UnityAction call) { AddPersistentListener((Delegate)call); }
        public void Invoke() { InvokeAll(new object[0]); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { runtime.Add(call); }
        public void AddPersistentListener(UnityAction<T0> call) { AddPersistentListener((Delegate)call); }
        public void Invoke(T0 arg0) { InvokeAll(new object[] { arg0 }); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        [SerializeField] Material m_Material;
        /// <summary>
        /// An unset material here becomes a new Material that is kept in the field; Unity's Graphic
        /// returns its shared default material and leaves the field unset.
        /// </summary>
        public Material material { get { return m_Material ? m_Material : (m_Material = new Material()); } set { m_Material = value; } }
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = string.Empty;
        public string text { get { return m_Text; } set { m_Text = value; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Filled }
        public Type type;
        public float fillAmount = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        public Graphic targetGraphic { get { return m_TargetGraphic ? m_TargetGraphic : GetComponent<Graphic>(); } set { m_TargetGraphic = value; } }
        /// <summary>
        /// Empty in this stub; Unity's Selectable.Select makes the object the event system's
        /// current selection.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;
        public bool isOn
        {
            get { return m_IsOn; }
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
        }
    }

    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public Graphic placeholder;
        [SerializeField] string m_Text = string.Empty;
        public string text { get { return m_Text; } set { m_Text = value ?? string.Empty; } }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        /// <summary>
        /// A plain field here, so setting it moves nothing; in Unity it is a property whose setter
        /// scrolls the content.
        /// </summary>
        public float verticalNormalizedPosition = 1f;
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class GridLayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public Vector2 cellSize = new Vector2(100, 100);
        public Vector2 spacing;
        public int constraintCount = 1;
    }

    public class AspectRatioFitter : UIBehaviour
    {
        /// <summary>
        /// Does nothing in this stub; Unity's AspectRatioFitter recomputes its rectangle here.
        /// </summary>
        protected void SetDirty() { }
    }
}
