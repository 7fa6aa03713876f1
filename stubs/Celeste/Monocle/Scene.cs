// Stand-in for the engine's scenes, entities, components and tracker (Monocle). Written from what
// the mod calls; each part does the plain thing the engine does so the mod's entities really run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class BitTag
    {
        private static int count;
        public readonly int Value;
        public readonly string Name;

        public BitTag(string name)
        {
            Name = name;
            // Monocle throws once 32 tags exist, but this stub does not check. C# uses only the
            // low five bits of a shift count, so a 33rd tag would get the same Value as the first.
            Value = 1 << count++;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }

    public class Scene : IEnumerable<Entity>
    {
        public bool Paused;
        public float TimeActive;
        public float RawTimeActive;
        public bool Focused { get; private set; }
        public EntityList Entities { get; }
        public Tracker Tracker { get; }
        public Entity HelperEntity { get; }
        public event Action OnEndOfFrame;

        public Scene()
        {
            Tracker = new Tracker();
            Entities = new EntityList(this);
            HelperEntity = new Entity();
            Entities.Add(HelperEntity);
        }

        public virtual void Begin()
        {
            Focused = true;
            foreach (Entity entity in Entities.ToList())
                entity.SceneBegin(this);
        }

        public virtual void End()
        {
            Focused = false;
            foreach (Entity entity in Entities.ToList())
                entity.SceneEnd(this);
        }

        /// <summary>
        /// Only the entity list is brought up to date here. Monocle's scene also updates its tag
        /// lists and renderer list at this step.
        /// </summary>
        public virtual void BeforeUpdate()
        {
            if (!Paused)
                TimeActive += Engine.DeltaTime;
            RawTimeActive += Engine.RawDeltaTime;
            Entities.UpdateLists();
        }

        public virtual void Update()
        {
            if (!Paused)
                Entities.Update();
        }

        public virtual void AfterUpdate()
        {
            Entities.UpdateLists();
            if (OnEndOfFrame != null)
            {
                Action run = OnEndOfFrame;
                OnEndOfFrame = null;
                run();
            }
        }

        public virtual void BeforeRender()
        {
            foreach (Entity entity in Entities.ToList())
                foreach (BeforeRenderHook hook in entity.Components.OfType<BeforeRenderHook>().ToList())
                    hook.Callback();
        }

        /// <summary>
        /// Draws every visible entity straight from the list. Monocle's scene draws only through
        /// its renderer list, so there an entity shows only when some renderer draws it.
        /// </summary>
        public virtual void Render()
        {
            Entities.Render();
        }

        /// <summary>
        /// Empty here, where Monocle hands this step to its renderers.
        /// </summary>
        public virtual void AfterRender()
        {
        }

        public void Add(Entity entity) => Entities.Add(entity);

        public void Remove(Entity entity) => Entities.Remove(entity);

        public void Add(IEnumerable<Entity> entities)
        {
            foreach (Entity entity in entities)
                Entities.Add(entity);
        }

        public bool OnInterval(float interval) =>
            (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);

        public List<Entity> this[BitTag tag] => Entities.Where(entity => entity.TagCheck(tag)).ToList();

        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EntityList : IEnumerable<Entity>
    {
        public Scene Scene { get; }
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Entity> toAdd = new List<Entity>();
        private readonly List<Entity> toRemove = new List<Entity>();

        internal EntityList(Scene scene)
        {
            Scene = scene;
        }

        public List<Entity> ToAdd => toAdd;

        public int Count => entities.Count;

        public void Add(Entity entity)
        {
            if (!toAdd.Contains(entity) && !entities.Contains(entity))
                toAdd.Add(entity);
        }

        public void Remove(Entity entity)
        {
            if (toAdd.Remove(entity))
                return;
            if (!toRemove.Contains(entity) && entities.Contains(entity))
                toRemove.Add(entity);
        }

        public void UpdateLists()
        {
            while (toAdd.Count > 0 || toRemove.Count > 0)
            {
                if (toRemove.Count > 0)
                {
                    List<Entity> removing = toRemove.ToList();
                    toRemove.Clear();
                    foreach (Entity entity in removing)
                    {
                        entities.Remove(entity);
                        Scene.Tracker.EntityRemoved(entity);
                        entity.Removed(Scene);
                    }
                }

                if (toAdd.Count > 0)
                {
                    List<Entity> adding = toAdd.ToList();
                    toAdd.Clear();
                    foreach (Entity entity in adding)
                    {
                        entities.Add(entity);
                        Scene.Tracker.EntityAdded(entity);
                        entity.Added(Scene);
                    }
                    // List.Sort is not stable, so entities of equal Depth may change places here.
                    // Monocle keeps such ties in a fixed order.
                    entities.Sort((a, b) => b.Depth.CompareTo(a.Depth));
                    foreach (Entity entity in adding)
                        if (entity.Scene == Scene)
                            entity.Awake(Scene);
                }
            }
        }

        public void Update()
        {
            foreach (Entity entity in entities.ToList())
                if (entity.Active && entity.Scene == Scene)
                    entity.Update();
        }

        public void Render()
        {
            foreach (Entity entity in entities.ToList())
                if (entity.Visible)
                    entity.Render();
        }

        public void RenderOnly(int tag)
        {
            foreach (Entity entity in entities.ToList())
                if (entity.Visible && entity.TagCheck(tag))
                    entity.Render();
        }

        public void RenderExcept(int tag)
        {
            foreach (Entity entity in entities.ToList())
                if (entity.Visible && !entity.TagCheck(tag))
                    entity.Render();
        }

        public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();

        public IEnumerator<Entity> GetEnumerator() => entities.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute
    {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false)
        {
            Inherited = inherited;
        }
    }

    // Entities and components by type: a type marked [Tracked] (or derived from one marked
    // [Tracked(true)]) is listed under that type.
    public class Tracker
    {
        private readonly Dictionary<Type, List<Entity>> entities = new Dictionary<Type, List<Entity>>();
        private readonly Dictionary<Type, List<Component>> components = new Dictionary<Type, List<Component>>();

        internal static IEnumerable<Type> TrackedAs(Type type)
        {
            for (Type at = type; at != null && at != typeof(object); at = at.BaseType)
            {
                TrackedAttribute tracked = (TrackedAttribute)Attribute.GetCustomAttribute(at, typeof(TrackedAttribute), false);
                if (tracked != null && (at == type || tracked.Inherited))
                    yield return at;
            }
        }

        public bool IsEntityTracked<T>() where T : Entity => TrackedAs(typeof(T)).Contains(typeof(T));

        public bool IsComponentTracked<T>() where T : Component => TrackedAs(typeof(T)).Contains(typeof(T));

        /// <summary>
        /// An untracked type gives null here, and an empty list from GetEntities and GetComponents.
        /// Monocle's Tracker throws KeyNotFoundException for a type it does not track.
        /// </summary>
        public T GetEntity<T>() where T : Entity =>
            entities.TryGetValue(typeof(T), out List<Entity> list) && list.Count > 0 ? (T)list[0] : null;

        public List<Entity> GetEntities<T>() where T : Entity =>
            entities.TryGetValue(typeof(T), out List<Entity> list) ? list : new List<Entity>();

        public T GetComponent<T>() where T : Component =>
            components.TryGetValue(typeof(T), out List<Component> list) && list.Count > 0 ? (T)list[0] : null;

        public List<Component> GetComponents<T>() where T : Component =>
            components.TryGetValue(typeof(T), out List<Component> list) ? list : new List<Component>();

        internal void EntityAdded(Entity entity)
        {
            foreach (Type type in TrackedAs(entity.GetType()))
                List(entities, type).Add(entity);
        }

        public void EntityRemoved(Entity entity)
        {
            foreach (Type type in TrackedAs(entity.GetType()))
                List(entities, type).Remove(entity);
        }

        internal void ComponentAdded(Component component)
        {
            foreach (Type type in TrackedAs(component.GetType()))
                List(components, type).Add(component);
        }

        internal void ComponentRemoved(Component component)
        {
            foreach (Type type in TrackedAs(component.GetType()))
                List(components, type).Remove(component);
        }

        private static List<TItem> List<TItem>(Dictionary<Type, List<TItem>> all, Type type)
        {
            if (!all.TryGetValue(type, out List<TItem> list))
                all[type] = list = new List<TItem>();
            return list;
        }
    }
}
