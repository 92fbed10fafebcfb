// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree with names, classes and style,
// Q<T>, labels, buttons, sliders and toggles with their events, the scheduler (run at each frame's end by real
// time, as Unity's), and UIDocument, which builds its tree from a .uxml file and lays it out on the next frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's element tree, events, fields, scheduler and UXML loading; the comments
    /// below mark where it behaves otherwise than Unity.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    [Flags]
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// Carries no previousValue, unlike Unity's ChangeEvent, which also gives the value before
        /// the change.
        /// </summary>
        public T newValue { get; internal set; }
    }

    public interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public class VisualElement : IVisualElementScheduler
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly List<Delegate> callbacks = new List<Delegate>();
        private readonly InlineStyle inline = new InlineStyle();
        internal readonly List<StyleSheet> styleSheets = new List<StyleSheet>();
        internal UIDocument document; // set on a document's root while the document shows it

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        /// <summary>
        /// Stored only: nothing here picks elements by pointer, and usageHints has no effect on
        /// anything.
        /// </summary>
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle { get; }
        public IVisualElementScheduler schedule => this;
        public Rect contentRect => new Rect(0f, 0f, resolvedStyle.width, resolvedStyle.height);

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public VisualElement() { resolvedStyle = new ResolvedStyle(this); }

        public IEnumerable<VisualElement> Children() => children;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }
        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => callbacks.Add(callback);

        /// <summary>
        /// Only this element's own callbacks run, with no trickle-down or bubbling, so a parent
        /// does not hear a child's ChangeEvent, unlike Unity, where ChangeEvent propagates through
        /// the ancestors.
        /// </summary>
        internal void Send<TEventType>(TEventType evt) where TEventType : EventBase
        {
            evt.target = this;
            foreach (var callback in callbacks.ToArray())
                if (callback is EventCallback<TEventType> call) call(evt);
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action updateEvent)
        {
            var item = new ScheduledItem(this, updateEvent);
            item.ExecuteLater(0);
            return item;
        }

        // Inside a document that shows it (Unity: attached to a panel).
        internal bool attached
        {
            get
            {
                var root = this;
                while (root.parent != null) root = root.parent;
                return root.document != null;
            }
        }

        // A style value: inline, else the last rule read for one of its classes in its and its ancestors' sheets.
        internal bool Styled(string key, out object value)
        {
            if (inline.values.TryGetValue(key, out value)) return true;
            bool found = false;
            for (var e = this; e != null; e = e.parent)
                foreach (var sheet in e.styleSheets)
                    foreach (var rule in sheet.rules)
                        if (classes.Contains(rule.Key) && rule.Value.values.TryGetValue(key, out var v))
                        {
                            value = v;
                            found = true;
                        }
            return found;
        }

        internal void SendGeometryChanged()
        {
            Send(new GeometryChangedEvent());
            foreach (var child in children.ToArray()) child.SendGeometryChanged();
        }
    }

    // One scheduled action: runs once when due, on an element shown in a document.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action action;
        internal long due;

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
        }

        public void ExecuteLater(long delayMs)
        {
            due = Panel.Now + delayMs;
            Resume();
        }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            Panel.scheduled.Add(this);
            Panel.Hook();
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            Panel.scheduled.Remove(this);
        }

        internal void Run()
        {
            Pause();
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    // What Unity's panels do each frame: the first layout of new documents, then the scheduler.
    internal static class Panel
    {
        internal static readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        internal static readonly List<UIDocument> unlaid = new List<UIDocument>();
        private static bool hooked;

        internal static long Now => (long)(Time.unscaledTime * 1000.0);

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            PlayerLoop.FrameEnded += Update;
        }

        private static void Update()
        {
            foreach (var doc in unlaid.ToArray())
            {
                unlaid.Remove(doc);
                if (doc.root == null || doc.root.document != doc) continue;
                doc.laidOut = true;
                doc.root.SendGeometryChanged();
            }
            foreach (var item in scheduled.ToArray())
            {
                if (!item.isActive) continue;
                // An item whose element is not in a shown document is paused and dropped here, and
                // it stays so if the element is attached later, whereas Unity keeps such an item
                // and runs it once the element joins a panel.
                if (!item.element.attached) item.Pause();
                else if (Now >= item.due) item.Run();
            }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>Stand-in only: a click, as the pointer would make it.</summary>
        public void Click() => clicked?.Invoke();
    }

    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;

        /// <summary>
        /// Kept only as text: no Label child is created, so Q&lt;Label&gt; does not find a field's
        /// label here, unlike Unity's BaseField, which adds one to its tree.
        /// </summary>
        public string label { get; set; }

        // A change sends ChangeEvent to the value callbacks.
        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                var previous = rawValue;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, rawValue)) return;
                // The event is sent even when the field is in no shown document, whereas Unity
                // only sets the value, without an event, while the field is in no panel.
                Send(new ChangeEvent<TValueType> { newValue = rawValue });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => rawValue = newValue;
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;

        public override void SetValueWithoutNotify(float newValue)
            => rawValue = Mathf.Clamp(newValue, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue));
    }

    public class Toggle : BaseField<bool> { }

    public static class UQueryExtensions
    {
        // The first match in depth-first order, the element itself included.
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
                return match;
            foreach (var child in e.Children())
            {
                var found = child.Q<T>(name, className);
                if (found != null) return found;
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Q<VisualElement>(name, className);
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private XElement uxml;
        private string folder;

        /// <summary>Stand-in only: reads a .uxml file (path relative to the build folder).</summary>
        public static VisualTreeAsset Load(string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, path);
            var asset = CreateInstance<VisualTreeAsset>();
            asset.uxml = XDocument.Load(file).Root;
            asset.folder = Path.GetDirectoryName(file);
            asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        public void CloneTree(VisualElement target) => AddChildren(target, uxml);

        private void AddChildren(VisualElement target, XElement node)
        {
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName == "Style")
                    target.styleSheets.Add(StyleSheet.Parse(File.ReadAllText(Path.Combine(folder, (string)child.Attribute("src")))));
                else
                    target.Add(Create(child));
            }
        }

        private VisualElement Create(XElement node)
        {
            VisualElement e;
            switch (node.Name.LocalName)
            {
                case "VisualElement": e = new VisualElement(); break;
                case "TextElement": e = new TextElement(); break;
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "Slider": e = new Slider(); break;
                case "Toggle": e = new Toggle(); break;
                default: throw new NotSupportedException("UXML element " + node.Name.LocalName + " is not in the stand-in");
            }
            foreach (var a in node.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (var c in v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "style": ((InlineStyle)e.style).Declare(v); break;
                    case "text": if (e is TextElement t) t.text = v; break;
                    case "label":
                        if (e is Slider ls) ls.label = v;
                        else if (e is Toggle lt) lt.label = v;
                        break;
                    case "low-value": if (e is Slider low) low.lowValue = Number(v); break;
                    case "high-value": if (e is Slider high) high.highValue = Number(v); break;
                    case "value":
                        if (e is Slider s) s.SetValueWithoutNotify(Number(v));
                        else if (e is Toggle tg) tg.SetValueWithoutNotify(v == "true");
                        break;
                }
            }
            AddChildren(e, node);
            return e;
        }

        private static float Number(string v) => float.Parse(v, CultureInfo.InvariantCulture);
    }

    // Builds its tree from visualTreeAsset when enabled; the tree is laid out at the end of that frame.
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;
        internal VisualElement root;
        internal bool laidOut;

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set
            {
                m_VisualTreeAsset = value;
                if (root != null) Build();
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null) Build();
                return root;
            }
        }

        private void OnEnable()
        {
            if (root == null) Build();
        }

        private void OnDisable()
        {
            if (root != null) root.document = null;
            root = null;
        }

        private void Build()
        {
            if (root != null) root.document = null;
            root = new VisualElement { name = gameObject.name + "-container" };
            m_VisualTreeAsset?.CloneTree(root);
            root.document = this;
            laidOut = false;
            if (!Panel.unlaid.Contains(this)) Panel.unlaid.Add(this);
            Panel.Hook();
        }
    }
}
