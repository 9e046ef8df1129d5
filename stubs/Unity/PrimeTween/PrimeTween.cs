// Stand-in for PrimeTween: tweens and sequences moved by the frame loop (Engine.Advance), linear, landing on the end value.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace PrimeTween
{
    /// <summary>
    /// Every tween or sequence registers with Runner when it is created. On each Engine.Advance,
    /// Runner moves it by the game time accumulated so far. Adding a piece to a sequence removes it
    /// from Runner, so only the parent drives it, at the offset the sequence worked out. Awaiting
    /// either one completes when its node finishes, which also happens when a target is destroyed
    /// or a step throws.
    /// </summary>
    public readonly struct Tween
    {
        internal readonly Node node;
        internal Tween(Node node) => this.node = node;

        public static Tween Scale(Transform target, Vector3 endValue, float duration) =>
            Animate(target, duration, () => target.localScale, v => target.localScale = v, endValue, (a, b, p) => a + (b - a) * p);

        public static Tween Alpha(SpriteRenderer target, float endValue, float duration) =>
            Animate(target, duration, () => target.color.a, a =>
            {
                var c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, Lerp);

        public static Tween Custom(float startValue, float endValue, float duration, Action<float> onValueChange) =>
            Animate(null, duration, () => startValue, onValueChange, endValue, Lerp);

        public TaskAwaiter GetAwaiter() => node.Done.GetAwaiter();

        static float Lerp(float a, float b, float p) => a + (b - a) * p;

        // The start value is read when the tween starts; the last step sets the end value itself.
        static Tween Animate<T>(UnityEngine.Object target, float duration, Func<T> get, Action<T> set, T end, Func<T, T, float, T> lerp)
        {
            var start = default(T);
            var node = new TweenNode(target, duration, () => start = get(), p => set(p >= 1f ? end : lerp(start, end, p)));
            Runner.Add(node);
            return new Tween(node);
        }
    }

    public readonly struct Sequence
    {
        readonly SequenceNode node;
        Sequence(SequenceNode node) => this.node = node;

        public static Sequence Create()
        {
            var node = new SequenceNode();
            Runner.Add(node);
            return new Sequence(node);
        }

        // Group runs beside the last chained piece; Chain runs after everything before it.
        public Sequence Group(Tween tween) => Add(tween.node, false);
        public Sequence Group(Sequence sequence) => Add(sequence.node, false);
        public Sequence Chain(Tween tween) => Add(tween.node, true);
        public Sequence Chain(Sequence sequence) => Add(sequence.node, true);
        public Sequence ChainDelay(float duration) => Add(new TweenNode(null, duration, null, _ => { }), true);
        public Sequence ChainCallback(Action callback) => Add(new TweenNode(null, 0f, null, _ => callback()), true);

        public TaskAwaiter GetAwaiter() => node.Done.GetAwaiter();

        Sequence Add(Node child, bool chain)
        {
            Runner.Remove(child);
            node.Add(child, chain);
            return this;
        }
    }

    // A timed piece: a tween, a delay, a callback or a sequence.
    internal abstract class Node
    {
        public float duration;
        public float elapsed;
        public bool finished;
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Done => done.Task;

        // Moves to local time t (seconds since this piece started).
        public abstract void SetTime(float t);

        public void Finish()
        {
            finished = true;
            done.TrySetResult(true);
        }
    }

    internal sealed class TweenNode : Node
    {
        readonly UnityEngine.Object target;
        readonly bool hasTarget;
        readonly Action begin;
        readonly Action<float> apply;
        bool begun;

        public TweenNode(UnityEngine.Object target, float duration, Action begin, Action<float> apply)
        {
            this.target = target;
            hasTarget = !ReferenceEquals(target, null);
            this.duration = duration;
            this.begin = begin;
            this.apply = apply;
        }

        public override void SetTime(float t)
        {
            if (finished) return;
            // A tween whose target was destroyed stops where it is.
            if (hasTarget && target == null)
            {
                Finish();
                return;
            }
            if (!begun)
            {
                begun = true;
                begin?.Invoke();
            }
            var p = duration > 0f ? Mathf.Clamp01(t / duration) : 1f;
            apply(p);
            if (p >= 1f) Finish();
        }
    }

    internal sealed class SequenceNode : Node
    {
        readonly List<(float start, Node node)> children = new List<(float, Node)>();
        float lastStart;

        public void Add(Node child, bool chain)
        {
            if (chain) lastStart = duration;
            children.Add((lastStart, child));
            duration = Math.Max(duration, lastStart + child.duration);
        }

        public override void SetTime(float t)
        {
            if (finished) return;
            for (var i = 0; i < children.Count; i++)
                if (t >= children[i].start) children[i].node.SetTime(t - children[i].start);
            if (t >= duration) Finish();
        }
    }

    // Moves every running top-level tween and sequence once a frame.
    internal static class Runner
    {
        static readonly List<Node> roots = new List<Node>();

        static Runner() => Engine.Advance += Tick;

        public static void Add(Node node) => roots.Add(node);
        public static void Remove(Node node) => roots.Remove(node);

        static void Tick(float deltaTime)
        {
            foreach (var node in roots.ToArray())
            {
                node.elapsed += deltaTime;
                try
                {
                    node.SetTime(node.elapsed);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    node.Finish();
                }
                if (node.finished) roots.Remove(node);
            }
        }
    }
}
