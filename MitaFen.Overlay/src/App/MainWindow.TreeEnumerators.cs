/*
 * Lazy searches over WPF element trees, with each class serving both as a sequence and as its own
 * enumerator. Four generic classes walk breadth-first from a start node, queueing logical children
 * and then visual children. A visited set ensures a node reachable through both trees is yielded
 * at most once, and DescendantEnumerable alone leaves out the start node. ButtonEnumerable instead
 * walks only the logical children of Parent, yielding each Button and passing every
 * DependencyObject child, buttons included, to FindButtons for a nested search. Callers set the
 * public start field, then enumerate; GetEnumerator hands out this object or a new one in state 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private sealed partial class InclusiveTreeEnumerable<T0> : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IEnumerator, IDisposable where T0 : DependencyObject
    {
        /// <summary>
        /// State codes: 0 means ready to seed the queue, 1 paused right after yielding CurrentItem,
        /// -1 running or exhausted, and -2 not yet claimed or disposed. MoveNext returns false in
        /// any state other than 0 or 1.
        /// </summary>
        private int State;
        private T0 CurrentItem;
        /// <summary>
        /// Thread that built the object; only this thread may claim the instance itself as an
        /// enumerator.
        /// </summary>
        private readonly int ThreadId;
        /// <summary>
        /// Private copy of Origin made by GetEnumerator, so a later change to Origin affects only
        /// enumerations started afterwards.
        /// </summary>
        private DependencyObject root;
        public DependencyObject Origin;
        /// <summary>
        /// Visited and Queue exist only between the first MoveNext and Dispose.
        /// </summary>
        private HashSet<DependencyObject> Visited;
        private Queue<DependencyObject> Queue;
        /// <summary>
        /// The element last taken from the queue. It must persist across calls because a matched
        /// node's children are queued only when MoveNext resumes.
        /// </summary>
        private DependencyObject Node;

        /// <summary>
        /// Only an instance in state -2 can be claimed by GetEnumerator; the new instances
        /// GetEnumerator creates start at 0.
        /// </summary>
        public InclusiveTreeEnumerable(int initialState)
        {
            State = initialState;
            ThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // Drops the search collections and returns to -2, so GetEnumerator on the same thread
            // can claim this instance again and restart from Origin.
            Visited = null;
            Queue = null;
            Node = null;
            State = -2;
        }

        bool IEnumerator.MoveNext()
        {
            bool expandNode;
            switch (State)
            {
                // First call: seed the queue with the root and test it without expanding, so the
                // root itself can be yielded.
                case 0:
                    State = -1;
                    Visited = new HashSet<DependencyObject>();
                    Queue = new Queue<DependencyObject>();
                    Queue.Enqueue(root);
                    expandNode = false;
                    break;
                // Resuming after a yield: the matched node's children have not been queued yet, so
                // expand it first.
                case 1:
                    State = -1;
                    expandNode = true;
                    break;
                default:
                    return false;
            }

            while (true)
            {
                if (expandNode)
                {
                    // Logical children go in first, then visual ones; logical children that are
                    // not DependencyObjects, such as plain strings, are skipped. A child present
                    // in both trees is queued twice. For example, root R with logical children A
                    // and B and visual child A gives the queue A, B, A, and the visited check
                    // drops the second A.
                    foreach (object child in LogicalTreeHelper.GetChildren(Node))
                        if (child is DependencyObject dependencyChild)
                            Queue.Enqueue(dependencyChild);

                    // Only Visual nodes are asked for visual children; any other node is expanded
                    // through the logical tree alone.
                    if (Node is Visual)
                        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(Node); index++)
                            Queue.Enqueue(VisualTreeHelper.GetChild(Node, index));
                }

                // An empty queue ends the walk. The state stays -1, so further MoveNext calls keep
                // returning false.
                if (!Queue.TryDequeue(out Node))
                    return false;

                // Already seen: skip it without expanding, which also keeps a node reachable
                // through both trees from being searched twice.
                if (!Visited.Add(Node))
                {
                    expandNode = false;
                    continue;
                }

                // Matches are yielded before their children are queued. Expansion waits for the
                // next MoveNext, so stopping early never searches below the last match.
                if (Node is T0 item)
                {
                    CurrentItem = item;
                    State = 1;
                    return true;
                }

                // Non-matching node: expand it at once and keep looping without returning.
                expandNode = true;
            }
        }

        T0 IEnumerator<T0>.Current => CurrentItem;

        /// <summary>
        /// To restart, call GetEnumerator again instead.
        /// </summary>
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        object IEnumerator.Current => CurrentItem;

        [DebuggerHidden]
        IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
        {
            InclusiveTreeEnumerable<T0> enumerator;
            // Reuse this object only when it is unclaimed and on its creating thread. Otherwise a
            // new instance in state 0 keeps two concurrent loops from sharing one position.
            if (State == -2 && ThreadId == Environment.CurrentManagedThreadId)
            {
                State = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new InclusiveTreeEnumerable<T0>(0);
            }

            enumerator.root = Origin;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T0>)this).GetEnumerator();
    }

    /// <summary>
    /// Same breadth-first walk as InclusiveTreeEnumerable, started from Parent, except that the
    /// start node itself is never yielded.
    /// </summary>
    private sealed class DescendantEnumerable<T0>(int initialState) : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IEnumerator, IDisposable where T0 : DependencyObject
    {
        private int state = initialState;
        private T0 current;
        private int threadId = Environment.CurrentManagedThreadId;
        private DependencyObject parent;
        public DependencyObject Parent;
        private HashSet<DependencyObject> visited;
        private Queue<DependencyObject> queue;
        private DependencyObject node;

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            visited = null;
            queue = null;
            node = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            bool expandNode;
            switch (state)
            {
                case 0:
                    state = -1;
                    visited = new HashSet<DependencyObject>();
                    queue = new Queue<DependencyObject>();
                    queue.Enqueue(parent);
                    expandNode = false;
                    break;
                case 1:
                    state = -1;
                    expandNode = true;
                    break;
                default:
                    return false;
            }

            while (true)
            {
                if (expandNode)
                {
                    foreach (object child in LogicalTreeHelper.GetChildren(node))
                        if (child is DependencyObject dependencyChild)
                            queue.Enqueue(dependencyChild);

                    if (node is Visual)
                        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                            queue.Enqueue(VisualTreeHelper.GetChild(node, index));
                }

                if (!queue.TryDequeue(out node))
                    return false;

                if (!visited.Add(node))
                {
                    expandNode = false;
                    continue;
                }

                // The reference check keeps the start node out of the results even when it is a
                // T0. The start node still falls through to expansion, so its children are
                // searched. For example, a StackPanel asked for StackPanel descendants yields only
                // the panels nested inside it.
                if (!ReferenceEquals(node, parent) && node is T0 item)
                {
                    current = item;
                    state = 1;
                    return true;
                }

                expandNode = true;
            }
        }

        T0 IEnumerator<T0>.Current => current;

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        object IEnumerator.Current => current;

        [DebuggerHidden]
        IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
        {
            DescendantEnumerable<T0> enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new DescendantEnumerable<T0>(0);
            }

            enumerator.parent = Parent;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T0>)this).GetEnumerator();
    }

    /// <summary>
    /// Same walk as InclusiveTreeEnumerable with the start node taken from Root; the root is
    /// yielded when it matches T0.
    /// </summary>
    private sealed class TreeEnumerable<T0>(int initialState) : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IEnumerator, IDisposable where T0 : DependencyObject
    {
        private int state = initialState;
        private T0 current;
        private int threadId = Environment.CurrentManagedThreadId;
        private DependencyObject root;
        public DependencyObject Root;
        private HashSet<DependencyObject> visited;
        private Queue<DependencyObject> queue;
        private DependencyObject node;

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            visited = null;
            queue = null;
            node = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            bool expandNode;
            switch (state)
            {
                case 0:
                    state = -1;
                    visited = new HashSet<DependencyObject>();
                    queue = new Queue<DependencyObject>();
                    queue.Enqueue(root);
                    expandNode = false;
                    break;
                case 1:
                    state = -1;
                    expandNode = true;
                    break;
                default:
                    return false;
            }

            while (true)
            {
                if (expandNode)
                {
                    foreach (object child in LogicalTreeHelper.GetChildren(node))
                        if (child is DependencyObject dependencyChild)
                            queue.Enqueue(dependencyChild);

                    if (node is Visual)
                        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                            queue.Enqueue(VisualTreeHelper.GetChild(node, index));
                }

                if (!queue.TryDequeue(out node))
                    return false;

                if (!visited.Add(node))
                {
                    expandNode = false;
                    continue;
                }

                if (node is T0 item)
                {
                    current = item;
                    state = 1;
                    return true;
                }

                expandNode = true;
            }
        }

        T0 IEnumerator<T0>.Current => current;

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        object IEnumerator.Current => current;

        [DebuggerHidden]
        IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
        {
            TreeEnumerable<T0> enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new TreeEnumerable<T0>(0);
            }

            enumerator.root = Root;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T0>)this).GetEnumerator();
    }

    /// <summary>
    /// Walks downward breadth-first from Root through logical and visual children, root included,
    /// exactly like TreeEnumerable; it follows no parent links.
    /// </summary>
    private sealed class AncestorsEnumerator<T0>(int initialState) : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IEnumerator, IDisposable where T0 : DependencyObject
    {
        private int state = initialState;
        private T0 current;
        private int threadId = Environment.CurrentManagedThreadId;
        private DependencyObject root;
        public DependencyObject Root;
        private HashSet<DependencyObject> visited;
        private Queue<DependencyObject> queue;
        private DependencyObject node;

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            visited = null;
            queue = null;
            node = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            bool expandNode;
            switch (state)
            {
                case 0:
                    state = -1;
                    visited = new HashSet<DependencyObject>();
                    queue = new Queue<DependencyObject>();
                    queue.Enqueue(root);
                    expandNode = false;
                    break;
                case 1:
                    state = -1;
                    expandNode = true;
                    break;
                default:
                    return false;
            }

            while (true)
            {
                if (expandNode)
                {
                    foreach (object child in LogicalTreeHelper.GetChildren(node))
                        if (child is DependencyObject dependencyChild)
                            queue.Enqueue(dependencyChild);

                    if (node is Visual)
                        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                            queue.Enqueue(VisualTreeHelper.GetChild(node, index));
                }

                if (!queue.TryDequeue(out node))
                    return false;

                if (!visited.Add(node))
                {
                    expandNode = false;
                    continue;
                }

                if (node is T0 item)
                {
                    current = item;
                    state = 1;
                    return true;
                }

                expandNode = true;
            }
        }

        T0 IEnumerator<T0>.Current => current;

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        object IEnumerator.Current => current;

        [DebuggerHidden]
        IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
        {
            AncestorsEnumerator<T0> enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new AncestorsEnumerator<T0>(0);
            }

            enumerator.root = Root;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<T0>)this).GetEnumerator();
    }

    /// <summary>
    /// Depth-first search over logical children only. Each direct child that is a Button is yielded
    /// first. Then every DependencyObject child, Button or not, is searched through FindButtons,
    /// and those results are yielded before moving to the next sibling. For example, children
    /// [Button B, a string, Panel P] give B, then the FindButtons(B) results, nothing for the
    /// string, then the FindButtons(P) results.
    /// </summary>
    private sealed class ButtonEnumerable(int initialState) : IEnumerable<Button>, IEnumerable, IEnumerator<Button>, IEnumerator, IDisposable
    {
        private int state = initialState;
        private Button current;
        private int threadId = Environment.CurrentManagedThreadId;
        private DependencyObject parent;
        public DependencyObject Parent;
        /// <summary>
        /// Enumerates LogicalTreeHelper.GetChildren(parent). currentChild is the sibling being
        /// worked on, and nestedEnumerator is its FindButtons search.
        /// </summary>
        private IEnumerator childEnumerator;
        private object currentChild;
        private IEnumerator<Button> nestedEnumerator;

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // States 1 and -3 mean the child enumerator is open; 2 and -4 mean the nested one is
            // open as well. The nested one is disposed first and the child one in finally, so the
            // child enumerator is released even if the nested Dispose throws.
            int previousState = state;
            if (previousState == -4 || previousState == -3 || previousState == 2 || previousState == 1)
                try
                {
                    if (previousState is -4 or 2)
                        DisposeNestedEnumerator();
                }
                finally
                {
                    DisposeChildEnumerator();
                }

            childEnumerator = null;
            currentChild = null;
            nestedEnumerator = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            // Stays false only when an exception leaves the loop; the finally block then disposes
            // everything before the exception propagates.
            bool handled = false;
            try
            {
                bool checkNested;
                bool continueNested;
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Opens the child enumerator; state -3 marks it as needing disposal from
                        // here on.
                        childEnumerator = LogicalTreeHelper.GetChildren(parent).GetEnumerator();
                        state = -3;
                        checkNested = false;
                        continueNested = false;
                        break;
                    // Resuming after yielding a direct Button: that Button's own subtree is
                    // searched next.
                    case 1:
                        state = -3;
                        checkNested = true;
                        continueNested = false;
                        break;
                    // Resuming inside a nested search: keep pulling from it.
                    case 2:
                        state = -4;
                        checkNested = false;
                        continueNested = true;
                        break;
                    default:
                        handled = true;
                        return false;
                }

                while (true)
                {
                    if (checkNested)
                    {
                        checkNested = false;
                        // Logical children need not be DependencyObjects; such a child is dropped
                        // without a nested search.
                        if (currentChild is DependencyObject dependencyChild)
                        {
                            nestedEnumerator = FindButtons(dependencyChild).GetEnumerator();
                            state = -4;
                            continueNested = true;
                        }
                        else
                        {
                            currentChild = null;
                        }
                    }

                    if (continueNested)
                    {
                        if (nestedEnumerator.MoveNext())
                        {
                            current = nestedEnumerator.Current;
                            state = 2;
                            handled = true;
                            return true;
                        }

                        // Nested search exhausted: release it and go on to the next sibling.
                        DisposeNestedEnumerator();
                        nestedEnumerator = null;
                        currentChild = null;
                        continueNested = false;
                    }

                    if (!childEnumerator.MoveNext())
                        break;

                    currentChild = childEnumerator.Current;
                    // A direct Button is yielded before its subtree; state 1 makes the next
                    // MoveNext search that subtree.
                    if (currentChild is Button button)
                    {
                        current = button;
                        state = 1;
                        handled = true;
                        return true;
                    }

                    checkNested = true;
                }

                // All siblings are done. The child enumerator is released and the state becomes
                // -1, so later MoveNext calls return false.
                DisposeChildEnumerator();
                childEnumerator = null;
                handled = true;
                return false;
            }
            finally
            {
                if (!handled)
                    ((IDisposable)this).Dispose();
            }
        }

        /// <summary>
        /// Sets the state before disposing, so a throwing Dispose still leaves the object in state
        /// -1.
        /// </summary>
        private void DisposeChildEnumerator()
        {
            state = -1;
            if (childEnumerator is IDisposable disposable) disposable.Dispose();
        }

        /// <summary>
        /// Falls back to -3, the state in which only the child enumerator is open.
        /// </summary>
        private void DisposeNestedEnumerator()
        {
            state = -3;
            if (nestedEnumerator != null) nestedEnumerator.Dispose();
        }

        Button IEnumerator<Button>.Current => current;

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        object IEnumerator.Current => current;

        [DebuggerHidden]
        IEnumerator<Button> IEnumerable<Button>.GetEnumerator()
        {
            ButtonEnumerable enumerator;
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new ButtonEnumerable(0);
            }

            enumerator.parent = Parent;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<Button>)this).GetEnumerator();
    }
}
