// Plain stand-in for the Godot engine: objects, signals, nodes, the scene tree and its main loop.
// Only the members that src/ and stubs/Host call; nothing is rendered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ToolAttribute : Attribute { }

    /// <summary>A method of an object, called by name; arguments are converted to the parameter types.</summary>
    public readonly struct Callable
    {
        private readonly GodotObject _target;
        private readonly string _method;

        public Callable(GodotObject target, string method)
        {
            _target = target;
            _method = method;
        }

        public object Call(params object[] args)
        {
            MethodInfo method = _target.GetType().GetMethod(_method, GodotObject.Members)
                ?? throw new MissingMethodException(_target.GetType().Name, _method);
            ParameterInfo[] parameters = method.GetParameters();
            object[] converted = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // A SpinBox sends double and an OptionButton long, as Variants do.
                converted[i] = args[i] is IConvertible && !type.IsInstanceOfType(args[i]) ? Convert.ChangeType(args[i], type) : args[i];
            }
            return method.Invoke(_target, BindingFlags.DoNotWrapExceptions, null, converted, null);
        }
    }

    public class GodotObject : IDisposable
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private Dictionary<string, List<Callable>> _connections = new();

        /// <summary>Sets a field or property by name, private exported ones too, as a scene load does.</summary>
        public void Set(string property, object value)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                if (type.GetField(property, Members | BindingFlags.DeclaredOnly) is FieldInfo field)
                {
                    field.SetValue(this, value);
                    return;
                }
                if (type.GetProperty(property, Members | BindingFlags.DeclaredOnly) is PropertyInfo prop)
                {
                    prop.SetValue(this, value);
                    return;
                }
            }
            throw new MissingMemberException(GetType().Name, property);
        }

        public void Connect(string signal, Callable callable)
        {
            if (!_connections.TryGetValue(signal, out List<Callable> list))
                _connections[signal] = list = new List<Callable>();
            list.Add(callable);
        }

        public void EmitSignal(string signal, params object[] args)
        {
            if (_connections.TryGetValue(signal, out List<Callable> list))
                foreach (Callable callable in list.ToArray())
                    Guard(() => callable.Call(args));
        }

        /// <summary>As in the engine, an exception that escapes a script's callback is printed as an error and the engine goes on.</summary>
        internal static void Guard(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                GD.PrintErr(e);
            }
        }

        /// <summary>Thread-safe: the call runs on the main loop after the frame's processing.</summary>
        public void CallDeferred(string method, params object[] args)
        {
            Callable callable = new Callable(this, method);
            SceneTree.Defer(() => callable.Call(args));
        }

        protected GodotObject Copy()
        {
            GodotObject copy = (GodotObject)MemberwiseClone();
            copy._connections = new Dictionary<string, List<Callable>>();
            return copy;
        }

        public void Dispose() { }
    }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new();
        private readonly HashSet<string> _groups = new();
        private Node _parent;
        private SceneTree _tree;
        private bool _isReady;

        public string Name { get; set; } = "";

        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _ExitTree() { }

        public Node GetParent() => _parent;
        public List<Node> GetChildren() => new(_children);
        public SceneTree GetTree() => _tree;
        public void AddToGroup(string group) => _groups.Add(group);
        public bool IsInGroup(string group) => _groups.Contains(group);

        public Viewport GetViewport()
        {
            Node node = this;
            while (node != null && node is not Viewport)
                node = node._parent;
            return node as Viewport;
        }

        /// <summary>Entering the tree readies the added branch children first, as Godot does.</summary>
        public void AddChild(Node node)
        {
            node._parent = this;
            _children.Add(node);
            if (_tree != null)
            {
                node.Enter(_tree);
                node.Ready();
            }
        }

        public void RemoveChild(Node node)
        {
            _children.Remove(node);
            node._parent = null;
            if (node._tree != null)
                node.Exit();
        }

        /// <summary>The node is removed at the end of the frame.</summary>
        public void QueueFree()
        {
            if (_tree != null)
                _tree.Free(this);
            else
                _parent?.RemoveChild(this);
        }

        /// <summary>"%Name" finds a unique name in this node's subtree; other parts are child names.</summary>
        public T GetNode<T>(string path) where T : class
        {
            Node node = this;
            foreach (string part in path.Split('/'))
                node = part.StartsWith('%') ? node?.Find(part[1..]) : node?._children.Find(c => c.Name == part);
            return node as T ?? throw new InvalidOperationException($"Node not found: {path}");
        }

        private Node Find(string name)
        {
            foreach (Node child in _children)
                if ((child.Name == name ? child : child.Find(name)) is Node found)
                    return found;
            return null;
        }

        internal void Collect(List<Node> nodes)
        {
            nodes.Add(this);
            foreach (Node child in _children)
                child.Collect(nodes);
        }

        internal void Enter(SceneTree tree)
        {
            _tree = tree;
            foreach (Node child in _children)
                child.Enter(tree);
        }

        private void Ready()
        {
            foreach (Node child in _children.ToArray())
                child.Ready();
            if (!_isReady)
            {
                _isReady = true;
                Guard(_Ready);
            }
        }

        private void Exit()
        {
            foreach (Node child in _children)
                child.Exit();
            Guard(_ExitTree);
            _tree = null;
        }
    }

    /// <summary>Holds the root and runs one frame at a time for the host.</summary>
    public class SceneTree
    {
        private static readonly ConcurrentQueue<Action> Deferred = new();
        private readonly List<Node> _toFree = new();

        public Viewport Root { get; } = new Viewport { Name = "root" };

        private sealed class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => Defer(() => callback(state));
        }

        /// <summary>Like Godot, an await on the thread that runs the frames resumes on the main loop.</summary>
        public SceneTree()
        {
            Deferred.Clear();
            Input.Reset();
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
            Root.Enter(this);
        }

        internal static void Defer(Action action) => Deferred.Enqueue(action);

        internal void Free(Node node)
        {
            if (!_toFree.Contains(node))
                _toFree.Add(node);
        }

        public List<Node> GetNodesInGroup(string group) => Nodes().FindAll(n => n.IsInGroup(group));

        private List<Node> Nodes()
        {
            List<Node> nodes = new();
            Root.Collect(nodes);
            return nodes;
        }

        /// <summary>Input events, processing in tree order, deferred calls, then the queued frees.</summary>
        public void Frame(double delta)
        {
            foreach (InputEvent @event in Input.TakeEvents())
                foreach (Node node in Nodes())
                    GodotObject.Guard(() => node._Input(@event));
            foreach (Node node in Nodes())
                GodotObject.Guard(() => node._Process(delta));
            while (Deferred.TryDequeue(out Action action))
                GodotObject.Guard(action);
            foreach (Node node in _toFree)
                node.GetParent()?.RemoveChild(node);
            _toFree.Clear();
            Input.EndFrame();
        }
    }

    public class Viewport : Node
    {
        internal Camera3D Camera;

        /// <summary>Set by the host: the control under the mouse, or null.</summary>
        public Control HoveredControl { get; set; }
        public Vector2 VisibleSize { get; set; } = new(1152, 648);

        public Camera3D GetCamera3D() => Camera;
        public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);
        public Control GuiGetHoveredControl() => HoveredControl;
    }
}
