// The stand-in's one hook helper, in place of the loader's detours (MonoMod.RuntimeDetour): handlers added to a hook event
// wrap the stand-in's own method in the order they were added, the last added outermost.
using System;
using System.Collections.Generic;

namespace MonoMod.RuntimeDetour
{
    public abstract class HookList
    {
        // Every hook point, so the loader can tell how many handlers are still added.
        internal static readonly List<HookList> All = new List<HookList>();

        public abstract int Count { get; }
    }

    public sealed class HookList<TOrig, THook> : HookList where TOrig : Delegate where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        private readonly Func<THook, TOrig, TOrig> wrap;

        public HookList(Func<THook, TOrig, TOrig> wrap)
        {
            this.wrap = wrap;
            All.Add(this);
        }

        public override int Count => hooks.Count;

        public void Add(THook hook) => hooks.Add(hook);

        public void Remove(THook hook)
        {
            int at = hooks.LastIndexOf(hook);
            if (at >= 0)
                hooks.RemoveAt(at);
        }

        public TOrig Chain(TOrig orig)
        {
            TOrig chained = orig;
            foreach (THook hook in hooks.ToArray())
                chained = wrap(hook, chained);
            return chained;
        }
    }
}
