using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// A separate scene shown over a replay for watching it back, updated and rendered on its own,
/// with its own menu keys and in the watcher's language.
/// </summary>
public static class WatcherOverlay {
  private static Scene? scene;

  /// <summary>
  /// What plays the watcher right now, or <c>null</c> between watches.
  /// </summary>
  public static Scene? Scene => scene;

  /// <summary>
  /// Starts a watcher scene if none is running.
  /// </summary>
  public static void Begin() {
    // A second Begin keeps the running scene and its entities.
    if (scene == null) {
      scene = new Scene();
    }
  }

  /// <summary>
  /// Ends the watcher scene, if any.
  /// </summary>
  public static void End() {
    // Once cleared, Add and Update do nothing until the next Begin.
    scene?.End();
    scene = null;
  }

  /// <summary>
  /// Adds an entity to the watcher scene, if one is running.
  /// </summary>
  public static void Add(Entity entity) {
    scene?.Add(entity);
  }

  /// <summary>
  /// Updates the watcher scene in the watcher's language. When the engine skipped its own update,
  /// the main thread helper is still updated.
  /// </summary>
  public static void Update(GameTime gameTime, bool engineSkipped) {
    // The watcher's language lasts for this whole update and is set back to the replay's
    // afterwards, with or without a scene.
    Replayer.UseWatcherLanguage();
    if (engineSkipped) {
      MainThreadHelper.Instance?.Update(gameTime);
    }
    // Held in a local so an End during this update does not take the scene away mid-update.
    Scene? current = scene;
    if (current != null) {
      // Raw delta time keeps the watcher's keys at real speed.
      MenuKeys.Watcher.Tick(Engine.RawDeltaTime);
      current.BeforeUpdate();
      current.Update();
      current.AfterUpdate();
    }
    Replayer.UseReplayLanguage();
  }

  /// <summary>
  /// Renders the watcher scene's entities in the watcher's language.
  /// </summary>
  public static void Render() {
    Replayer.UseWatcherLanguage();
    scene?.Entities.Render();
    Replayer.UseReplayLanguage();
  }
}
