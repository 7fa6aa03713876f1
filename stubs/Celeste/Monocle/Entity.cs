// Stand-in for the engine's entities, components and colliders (Monocle). Written from what the mod
// calls; entities update, render, hold components and collide by axis-aligned boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Entity : IEnumerable<Component>
    {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public Scene Scene { get; private set; }
        public ComponentList Components { get; }
        public int Tag;
        private int depth;
        private Collider collider;

        public Entity(Vector2 position)
        {
            Position = position;
            Components = new ComponentList(this);
        }

        public Entity() : this(Vector2.Zero)
        {
        }

        public int Depth
        {
            get => depth;
            // Only stores the value, while Monocle's setter also moves the entity in its scene's
            // sorted order, so render order follows a new depth.
            set => depth = value;
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }

        public Collider Collider
        {
            get => collider;
            set
            {
                // Takes over a collider that already belongs to another entity without complaint,
                // while Monocle throws in that case.
                collider = value;
                if (collider != null)
                    collider.Entity = this;
            }
        }

        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left => collider == null ? X : X + collider.Left;
        public float Right => collider == null ? X : X + collider.Right;
        public float Top => collider == null ? Y : Y + collider.Top;
        public float Bottom => collider == null ? Y : Y + collider.Bottom;
        public Vector2 Center => collider == null ? Position : Position + collider.Center;
        public Vector2 TopCenter => new Vector2(Center.X, Top);
        public Vector2 BottomCenter => new Vector2(Center.X, Bottom);

        public virtual void SceneBegin(Scene scene)
        {
        }

        public virtual void SceneEnd(Scene scene)
        {
            foreach (Component component in Components.ToList())
                component.SceneEnd(scene);
        }

        public virtual void Awake(Scene scene)
        {
            foreach (Component component in Components.ToList())
                component.EntityAwake();
        }

        public virtual void Added(Scene scene)
        {
            Scene = scene;
            foreach (Component component in Components.ToList())
                component.EntityAdded(scene);
        }

        public virtual void Removed(Scene scene)
        {
            foreach (Component component in Components.ToList())
                component.EntityRemoved(scene);
            Scene = null;
        }

        public virtual void Update()
        {
            Components.Update();
        }

        public virtual void Render()
        {
            Components.Render();
        }

        public virtual void DebugRender(Camera camera)
        {
            // Always red, and no component debug rendering, while Monocle draws a non-collidable
            // entity's collider in dark red and also lets each component render its debug view.
            collider?.Render(camera, Color.Red);
        }

        public void RemoveSelf() => Scene?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        public bool TagCheck(int tag) => (Tag & tag) != 0;

        public void AddTag(int tag) => Tag |= tag;

        public void RemoveTag(int tag) => Tag &= ~tag;

        public void Add(Component component) => Components.Add(component);

        public void Add(params Component[] components)
        {
            foreach (Component component in components)
                Components.Add(component);
        }

        public void Remove(Component component) => Components.Remove(component);

        public T Get<T>() where T : Component => Components.Get<T>();

        public bool CollideCheck(Entity other) =>
            other != this && Collidable && other.Collidable && collider != null && other.collider != null
            && collider.Collide(other.collider);

        public bool CollideCheck<T>() where T : Entity =>
            Scene != null && Scene.Tracker.GetEntities<T>().Any(CollideCheck);

        public T CollideFirst<T>() where T : Entity =>
            Scene?.Tracker.GetEntities<T>().FirstOrDefault(CollideCheck) as T;

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Component
    {
        public Entity Entity { get; private set; }
        public bool Active;
        public bool Visible;

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity)
        {
            Entity = entity;
            if (entity.Scene != null)
                entity.Scene.Tracker.ComponentAdded(this);
        }

        public virtual void Removed(Entity entity)
        {
            entity.Scene?.Tracker.ComponentRemoved(this);
            Entity = null;
        }

        public virtual void EntityAdded(Scene scene) => scene.Tracker.ComponentAdded(this);

        public virtual void EntityRemoved(Scene scene) => scene.Tracker.ComponentRemoved(this);

        public virtual void SceneEnd(Scene scene)
        {
        }

        public virtual void EntityAwake()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void Render()
        {
        }

        public void RemoveSelf() => Entity?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        public T EntityAs<T>() where T : Entity => Entity as T;
    }

    public class ComponentList : IEnumerable<Component>
    {
        public Entity Entity { get; }
        private readonly List<Component> components = new List<Component>();

        internal ComponentList(Entity entity)
        {
            Entity = entity;
        }

        public int Count => components.Count;

        /// <summary>
        /// Adds and removes apply at once, even during Update or Render, while Monocle's list
        /// defers them while it is locked for an update and applies them afterwards.
        /// </summary>
        public void Add(Component component)
        {
            if (components.Contains(component))
                return;
            components.Add(component);
            component.Added(Entity);
        }

        public void Remove(Component component)
        {
            if (components.Remove(component))
                component.Removed(Entity);
        }

        public void Update()
        {
            foreach (Component component in components.ToList())
                if (component.Active && component.Entity == Entity)
                    component.Update();
        }

        public void Render()
        {
            foreach (Component component in components.ToList())
                if (component.Visible)
                    component.Render();
        }

        public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public IEnumerator<Component> GetEnumerator() => components.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Collider
    {
        public Entity Entity { get; internal set; }
        public Vector2 Position;

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public float Left => Position.X;
        public float Top => Position.Y;
        public float Right => Position.X + Width;
        public float Bottom => Position.Y + Height;
        public Vector2 Center => Position + new Vector2(Width, Height) / 2f;
        public Vector2 AbsolutePosition => (Entity?.Position ?? Vector2.Zero) + Position;
        public float AbsoluteLeft => AbsolutePosition.X;
        public float AbsoluteTop => AbsolutePosition.Y;
        public float AbsoluteRight => AbsolutePosition.X + Width;
        public float AbsoluteBottom => AbsolutePosition.Y + Height;

        public Rectangle Bounds => new Rectangle((int)AbsoluteLeft, (int)AbsoluteTop, (int)Width, (int)Height);

        public bool Collide(Collider other) =>
            AbsoluteLeft < other.AbsoluteRight && other.AbsoluteLeft < AbsoluteRight
            && AbsoluteTop < other.AbsoluteBottom && other.AbsoluteTop < AbsoluteBottom;

        public bool Collide(Rectangle rect) =>
            AbsoluteLeft < rect.Right && rect.Left < AbsoluteRight && AbsoluteTop < rect.Bottom && rect.Top < AbsoluteBottom;

        public bool Collide(Vector2 point) =>
            point.X >= AbsoluteLeft && point.X < AbsoluteRight && point.Y >= AbsoluteTop && point.Y < AbsoluteBottom;

        public void Render(Camera camera, Color color) =>
            Draw.HollowRect(AbsoluteLeft, AbsoluteTop, Width, Height, color);
    }

    public class Hitbox : Collider
    {
        private float width;
        private float height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }
    }
}
