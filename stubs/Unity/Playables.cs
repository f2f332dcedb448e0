// Stand-in for UnityEngine.Playables and UnityEngine.Animations: graphs valid until destroyed, nodes keep time, speed, weights and parameters; nothing is evaluated.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Only GameTime is defined here; Unity's enum also has DSPClock, UnscaledGameTime and Manual,
    /// with GameTime at the same value 1.
    /// </summary>
    public enum DirectorUpdateMode { GameTime = 1 }

    internal sealed class GraphData { internal string name; internal bool destroyed, playing; internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime; }

    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal double time, speed = 1;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal object payload;
        internal bool Valid => graph != null && !graph.destroyed;
        internal void Grow(int n) { while (inputs.Count < n) { inputs.Add(null); weights.Add(0f); } }
    }

    public struct PlayableHandle { internal PlayableNode node; public bool IsValid() => node != null && node.Valid; }
    public struct PlayableOutputHandle { internal object target; internal GraphData graph; internal PlayableNode source; }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData d;
        public static PlayableGraph Create(string name) => new PlayableGraph { d = new GraphData { name = name } };
        public bool IsValid() => d != null && !d.destroyed;
        public void Destroy() { if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid."); d.destroyed = true; }
        public void Play() { Check(); d.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { Check(); d.mode = mode; }
        void Check() { if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It may have been Destroyed."); }
        internal PlayableNode NewNode(int inputs, object payload)
        {
            Check();
            var n = new PlayableNode { graph = d, payload = payload };
            n.Grow(inputs);
            return n;
        }
        /// <summary>
        /// The source output port is ignored here, where Unity connects from that port of the
        /// source.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            Check();
            PlayableNode s = source.GetHandle().node, t = destination.GetHandle().node;
            if (s == null || t == null || !s.Valid || !t.Valid || destinationInputPort < 0) return false;
            t.Grow(destinationInputPort + 1);
            if (t.inputs[destinationInputPort] != null) return false;
            t.inputs[destinationInputPort] = s;
            return true;
        }
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            Check();
            PlayableNode t = input.GetHandle().node;
            if (t != null && inputPort >= 0 && inputPort < t.inputs.Count) t.inputs[inputPort] = null;
        }
    }

    public static class PlayableExtensions
    {
        static PlayableNode N<U>(U p) where U : struct, IPlayable
        {
            PlayableNode n = p.GetHandle().node;
            if (n == null || !n.Valid) throw new InvalidOperationException("This Playable is invalid.");
            return n;
        }
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => N(playable).time = value;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => N(playable).speed = value;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode n = N(playable);
            if (inputIndex < 0 || inputIndex >= n.inputs.Count) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            n.weights[inputIndex] = weight;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            PlayableOutputHandle h = output.GetHandle();
            if (h.graph == null || h.graph.destroyed) throw new InvalidOperationException("The PlayableOutput is invalid.");
            // Only an AnimationPlayableOutput keeps the source here, and any other output drops
            // it, where Unity sets the source on every output type.
            if (output is UnityEngine.Animations.AnimationPlayableOutput a) a.m.source = value.GetHandle().node;
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableNode n;
        public PlayableHandle GetHandle() => new PlayableHandle { node = n };
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { n = graph.NewNode(inputCount, null) };
    }

    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableNode n;
        sealed class Data { internal AnimationClip clip; internal bool footIK = true; }
        public PlayableHandle GetHandle() => new PlayableHandle { node = n };
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { n = graph.NewNode(0, new Data { clip = clip }) };
        Data D => (Data)n.payload;
        public void SetApplyFootIK(bool value) => D.footIK = value;
    }

    public struct AnimatorControllerPlayable : IPlayable
    {
        internal PlayableNode n;
        sealed class Data { internal RuntimeAnimatorController controller; internal readonly Dictionary<int, object> values = new Dictionary<int, object>(); internal int state; internal float stateTime; }
        public PlayableHandle GetHandle() => new PlayableHandle { node = n };
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller) => new AnimatorControllerPlayable { n = graph.NewNode(0, new Data { controller = controller }) };
        Data D { get { if (n == null || !n.Valid) throw new InvalidOperationException("This Playable is invalid."); return (Data)n.payload; } }
        /// <summary>
        /// Any id is stored with no check that the controller defines that parameter or its type,
        /// where Unity sets only parameters the controller has.
        /// </summary>
        public void SetFloat(int id, float v) => D.values[id] = v;
        public void SetBool(int id, bool v) => D.values[id] = v;
        public void SetInteger(int id, int v) => D.values[id] = v;
        public void SetTrigger(string name) => D.values[Animator.StringToHash(name)] = true;
        /// <summary>
        /// The layer is ignored and one state is kept for the whole controller, where Unity plays
        /// the state on the given layer.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { D.state = stateNameHash; if (!float.IsNegativeInfinity(normalizedTime)) D.stateTime = normalizedTime; }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal sealed class Data { internal Animator target; internal PlayableNode source; internal GraphData graph; }
        internal Data m;
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { target = m?.target, graph = m?.graph, source = m?.source };
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { m = new Data { target = target, graph = graph.d } };
        }
    }
}
