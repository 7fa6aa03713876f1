// The hook events of the stand-in game, in place of the loader's generated hook classes: each
// `On.<Namespace>.<Type>.<Method>` event wraps the stand-in's own method through HookList.
using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace On.Monocle
{
    /// <summary>
    /// No hook here installs anything when a handler is added: the Update and Draw events, like
    /// every event in this file, only append the handler to their HookList and remove it from
    /// there. A handler changes nothing until something calls Chain on that list, which wraps the
    /// delegate afresh from the handlers present at that moment. In the real generated hook
    /// classes, adding a handler installs a detour on the game's method at once, and removing it
    /// takes that detour away.
    /// </summary>
    public static class Engine
    {
        public delegate void orig_Update(global::Monocle.Engine self, GameTime gameTime);
        public delegate void hook_Update(orig_Update orig, global::Monocle.Engine self, GameTime gameTime);
        /// <summary>
        /// Each hook class in this stub has a public HookList field like this one. The real
        /// generated hook classes expose only the orig and hook delegates and the events, with no
        /// list of the handlers added.
        /// </summary>
        public static readonly HookList<orig_Update, hook_Update> UpdateHooks = new HookList<orig_Update, hook_Update>((hook, orig) => (self, gameTime) => hook(orig, self, gameTime));
        public static event hook_Update Update { add => UpdateHooks.Add(value); remove => UpdateHooks.Remove(value); }
        public delegate void orig_Draw(global::Monocle.Engine self, GameTime gameTime);
        public delegate void hook_Draw(orig_Draw orig, global::Monocle.Engine self, GameTime gameTime);
        public static readonly HookList<orig_Draw, hook_Draw> DrawHooks = new HookList<orig_Draw, hook_Draw>((hook, orig) => (self, gameTime) => hook(orig, self, gameTime));
        public static event hook_Draw Draw { add => DrawHooks.Add(value); remove => DrawHooks.Remove(value); }
    }
    public static class MInput
    {
        public delegate void orig_Update();
        public delegate void hook_Update(orig_Update orig);
        public static readonly HookList<orig_Update, hook_Update> UpdateHooks = new HookList<orig_Update, hook_Update>((hook, orig) => () => hook(orig));
        public static event hook_Update Update { add => UpdateHooks.Add(value); remove => UpdateHooks.Remove(value); }
    }
    public static class Commands
    {
        public delegate void orig_ExecuteCommand(global::Monocle.Commands self, string command, string[] args);
        public delegate void hook_ExecuteCommand(orig_ExecuteCommand orig, global::Monocle.Commands self, string command, string[] args);
        public static readonly HookList<orig_ExecuteCommand, hook_ExecuteCommand> ExecuteCommandHooks = new HookList<orig_ExecuteCommand, hook_ExecuteCommand>((hook, orig) => (self, command, args) => hook(orig, self, command, args));
        public static event hook_ExecuteCommand ExecuteCommand { add => ExecuteCommandHooks.Add(value); remove => ExecuteCommandHooks.Remove(value); }
    }
}

namespace On.Celeste
{
    public static class Celeste
    {
        public delegate void orig_Update(global::Celeste.Celeste self, GameTime gameTime);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Celeste self, GameTime gameTime);
        public static readonly HookList<orig_Update, hook_Update> UpdateHooks = new HookList<orig_Update, hook_Update>((hook, orig) => (self, gameTime) => hook(orig, self, gameTime));
        public static event hook_Update Update { add => UpdateHooks.Add(value); remove => UpdateHooks.Remove(value); }
    }
    public static class DisplacementRenderer
    {
        public static class Burst
        {
            public delegate void orig_Render(global::Celeste.DisplacementRenderer.Burst self);
            public delegate void hook_Render(orig_Render orig, global::Celeste.DisplacementRenderer.Burst self);
            public static readonly HookList<orig_Render, hook_Render> RenderHooks = new HookList<orig_Render, hook_Render>((hook, orig) => (self) => hook(orig, self));
            public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
        }
    }
    public static class FinalBoss
    {
        public delegate void orig_Added(global::Celeste.FinalBoss self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.FinalBoss self, Scene scene);
        public static readonly HookList<orig_Added, hook_Added> AddedHooks = new HookList<orig_Added, hook_Added>((hook, orig) => (self, scene) => hook(orig, self, scene));
        public static event hook_Added Added { add => AddedHooks.Add(value); remove => AddedHooks.Remove(value); }
    }
    public static class Glitch
    {
        public delegate void orig_Apply(VirtualRenderTarget source, float timer, float seed, float amplitude);
        public delegate void hook_Apply(orig_Apply orig, VirtualRenderTarget source, float timer, float seed, float amplitude);
        public static readonly HookList<orig_Apply, hook_Apply> ApplyHooks = new HookList<orig_Apply, hook_Apply>((hook, orig) => (source, timer, seed, amplitude) => hook(orig, source, timer, seed, amplitude));
        public static event hook_Apply Apply { add => ApplyHooks.Add(value); remove => ApplyHooks.Remove(value); }
    }
    public static class HeartGem
    {
        public delegate void orig_Collect(global::Celeste.HeartGem self, global::Celeste.Player player);
        public delegate void hook_Collect(orig_Collect orig, global::Celeste.HeartGem self, global::Celeste.Player player);
        public static readonly HookList<orig_Collect, hook_Collect> CollectHooks = new HookList<orig_Collect, hook_Collect>((hook, orig) => (self, player) => hook(orig, self, player));
        public static event hook_Collect Collect { add => CollectHooks.Add(value); remove => CollectHooks.Remove(value); }
        public delegate bool orig_IsCompleteArea(global::Celeste.HeartGem self, bool value);
        public delegate bool hook_IsCompleteArea(orig_IsCompleteArea orig, global::Celeste.HeartGem self, bool value);
        public static readonly HookList<orig_IsCompleteArea, hook_IsCompleteArea> IsCompleteAreaHooks = new HookList<orig_IsCompleteArea, hook_IsCompleteArea>((hook, orig) => (self, value) => hook(orig, self, value));
        public static event hook_IsCompleteArea IsCompleteArea { add => IsCompleteAreaHooks.Add(value); remove => IsCompleteAreaHooks.Remove(value); }
        public delegate void orig_RegisterAsCollected(global::Celeste.HeartGem self, global::Celeste.Level level, string poemID);
        public delegate void hook_RegisterAsCollected(orig_RegisterAsCollected orig, global::Celeste.HeartGem self, global::Celeste.Level level, string poemID);
        public static readonly HookList<orig_RegisterAsCollected, hook_RegisterAsCollected> RegisterAsCollectedHooks = new HookList<orig_RegisterAsCollected, hook_RegisterAsCollected>((hook, orig) => (self, level, poemID) => hook(orig, self, level, poemID));
        public static event hook_RegisterAsCollected RegisterAsCollected { add => RegisterAsCollectedHooks.Add(value); remove => RegisterAsCollectedHooks.Remove(value); }
    }
    public static class Input
    {
        public delegate MTexture orig_GuiButton_VirtualButton_PrefixMode_string(VirtualButton button, global::Celeste.Input.PrefixMode mode, string fallback);
        public delegate MTexture hook_GuiButton_VirtualButton_PrefixMode_string(orig_GuiButton_VirtualButton_PrefixMode_string orig, VirtualButton button, global::Celeste.Input.PrefixMode mode, string fallback);
        public static readonly HookList<orig_GuiButton_VirtualButton_PrefixMode_string, hook_GuiButton_VirtualButton_PrefixMode_string> GuiButton_VirtualButton_PrefixMode_stringHooks = new HookList<orig_GuiButton_VirtualButton_PrefixMode_string, hook_GuiButton_VirtualButton_PrefixMode_string>((hook, orig) => (button, mode, fallback) => hook(orig, button, mode, fallback));
        public static event hook_GuiButton_VirtualButton_PrefixMode_string GuiButton_VirtualButton_PrefixMode_string { add => GuiButton_VirtualButton_PrefixMode_stringHooks.Add(value); remove => GuiButton_VirtualButton_PrefixMode_stringHooks.Remove(value); }
    }
    public static class Level
    {
        public delegate void orig_AutoSave(global::Celeste.Level self);
        public delegate void hook_AutoSave(orig_AutoSave orig, global::Celeste.Level self);
        public static readonly HookList<orig_AutoSave, hook_AutoSave> AutoSaveHooks = new HookList<orig_AutoSave, hook_AutoSave>((hook, orig) => (self) => hook(orig, self));
        public static event hook_AutoSave AutoSave { add => AutoSaveHooks.Add(value); remove => AutoSaveHooks.Remove(value); }
        public delegate global::Celeste.ScreenWipe orig_CompleteArea_bool_bool_bool(global::Celeste.Level self, bool spotlightWipe, bool skipScreenWipe, bool skipCompleteScreen);
        public delegate global::Celeste.ScreenWipe hook_CompleteArea_bool_bool_bool(orig_CompleteArea_bool_bool_bool orig, global::Celeste.Level self, bool spotlightWipe, bool skipScreenWipe, bool skipCompleteScreen);
        public static readonly HookList<orig_CompleteArea_bool_bool_bool, hook_CompleteArea_bool_bool_bool> CompleteArea_bool_bool_boolHooks = new HookList<orig_CompleteArea_bool_bool_bool, hook_CompleteArea_bool_bool_bool>((hook, orig) => (self, spotlightWipe, skipScreenWipe, skipCompleteScreen) => hook(orig, self, spotlightWipe, skipScreenWipe, skipCompleteScreen));
        public static event hook_CompleteArea_bool_bool_bool CompleteArea_bool_bool_bool { add => CompleteArea_bool_bool_boolHooks.Add(value); remove => CompleteArea_bool_bool_boolHooks.Remove(value); }
        public delegate void orig_Pause(global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
        public delegate void hook_Pause(orig_Pause orig, global::Celeste.Level self, int startIndex, bool minimal, bool quickReset);
        public static readonly HookList<orig_Pause, hook_Pause> PauseHooks = new HookList<orig_Pause, hook_Pause>((hook, orig) => (self, startIndex, minimal, quickReset) => hook(orig, self, startIndex, minimal, quickReset));
        public static event hook_Pause Pause { add => PauseHooks.Add(value); remove => PauseHooks.Remove(value); }
        public delegate void orig_Reload(global::Celeste.Level self);
        public delegate void hook_Reload(orig_Reload orig, global::Celeste.Level self);
        public static readonly HookList<orig_Reload, hook_Reload> ReloadHooks = new HookList<orig_Reload, hook_Reload>((hook, orig) => (self) => hook(orig, self));
        public static event hook_Reload Reload { add => ReloadHooks.Add(value); remove => ReloadHooks.Remove(value); }
        public delegate void orig_Render(global::Celeste.Level self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Level self);
        public static readonly HookList<orig_Render, hook_Render> RenderHooks = new HookList<orig_Render, hook_Render>((hook, orig) => (self) => hook(orig, self));
        public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
    }
    public static class LightingRenderer
    {
        public delegate void orig_Render(global::Celeste.LightingRenderer self, Scene scene);
        public delegate void hook_Render(orig_Render orig, global::Celeste.LightingRenderer self, Scene scene);
        public static readonly HookList<orig_Render, hook_Render> RenderHooks = new HookList<orig_Render, hook_Render>((hook, orig) => (self, scene) => hook(orig, self, scene));
        public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
    }
    public static class OverworldLoader
    {
        public delegate void orig_ctor(global::Celeste.OverworldLoader self, global::Celeste.Overworld.StartMode startMode, global::Celeste.HiresSnow snow);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.OverworldLoader self, global::Celeste.Overworld.StartMode startMode, global::Celeste.HiresSnow snow);
        public static readonly HookList<orig_ctor, hook_ctor> ctorHooks = new HookList<orig_ctor, hook_ctor>((hook, orig) => (self, startMode, snow) => hook(orig, self, startMode, snow));
        public static event hook_ctor ctor { add => ctorHooks.Add(value); remove => ctorHooks.Remove(value); }
    }
    public static class Player
    {
        public delegate void orig_Added(global::Celeste.Player self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.Player self, Scene scene);
        public static readonly HookList<orig_Added, hook_Added> AddedHooks = new HookList<orig_Added, hook_Added>((hook, orig) => (self, scene) => hook(orig, self, scene));
        public static event hook_Added Added { add => AddedHooks.Add(value); remove => AddedHooks.Remove(value); }
        public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static readonly HookList<orig_Die, hook_Die> DieHooks = new HookList<orig_Die, hook_Die>((hook, orig) => (self, direction, evenIfInvincible, registerDeathInStats) => hook(orig, self, direction, evenIfInvincible, registerDeathInStats));
        public static event hook_Die Die { add => DieHooks.Add(value); remove => DieHooks.Remove(value); }
    }
    public static class RunThread
    {
        public delegate void orig_Start(Action method, string name, bool highPriority);
        public delegate void hook_Start(orig_Start orig, Action method, string name, bool highPriority);
        public static readonly HookList<orig_Start, hook_Start> StartHooks = new HookList<orig_Start, hook_Start>((hook, orig) => (method, name, highPriority) => hook(orig, method, name, highPriority));
        public static event hook_Start Start { add => StartHooks.Add(value); remove => StartHooks.Remove(value); }
    }
    public static class SaveData
    {
        public delegate void orig_AssistModeChecks(global::Celeste.SaveData self);
        public delegate void hook_AssistModeChecks(orig_AssistModeChecks orig, global::Celeste.SaveData self);
        public static readonly HookList<orig_AssistModeChecks, hook_AssistModeChecks> AssistModeChecksHooks = new HookList<orig_AssistModeChecks, hook_AssistModeChecks>((hook, orig) => (self) => hook(orig, self));
        public static event hook_AssistModeChecks AssistModeChecks { add => AssistModeChecksHooks.Add(value); remove => AssistModeChecksHooks.Remove(value); }
        public delegate void orig_RegisterSummitGem(global::Celeste.SaveData self, int id);
        public delegate void hook_RegisterSummitGem(orig_RegisterSummitGem orig, global::Celeste.SaveData self, int id);
        public static readonly HookList<orig_RegisterSummitGem, hook_RegisterSummitGem> RegisterSummitGemHooks = new HookList<orig_RegisterSummitGem, hook_RegisterSummitGem>((hook, orig) => (self, id) => hook(orig, self, id));
        public static event hook_RegisterSummitGem RegisterSummitGem { add => RegisterSummitGemHooks.Add(value); remove => RegisterSummitGemHooks.Remove(value); }
        public delegate bool orig_SetCheckpoint(global::Celeste.SaveData self, global::Celeste.AreaKey area, string level);
        public delegate bool hook_SetCheckpoint(orig_SetCheckpoint orig, global::Celeste.SaveData self, global::Celeste.AreaKey area, string level);
        public static readonly HookList<orig_SetCheckpoint, hook_SetCheckpoint> SetCheckpointHooks = new HookList<orig_SetCheckpoint, hook_SetCheckpoint>((hook, orig) => (self, area, level) => hook(orig, self, area, level));
        public static event hook_SetCheckpoint SetCheckpoint { add => SetCheckpointHooks.Add(value); remove => SetCheckpointHooks.Remove(value); }
    }
    public static class SpeedrunTimerDisplay
    {
        public delegate void orig_Render(global::Celeste.SpeedrunTimerDisplay self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.SpeedrunTimerDisplay self);
        public static readonly HookList<orig_Render, hook_Render> RenderHooks = new HookList<orig_Render, hook_Render>((hook, orig) => (self) => hook(orig, self));
        public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
    }
    public static class Strawberry
    {
        public delegate void orig_OnCollect(global::Celeste.Strawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, global::Celeste.Strawberry self);
        public static readonly HookList<orig_OnCollect, hook_OnCollect> OnCollectHooks = new HookList<orig_OnCollect, hook_OnCollect>((hook, orig) => (self) => hook(orig, self));
        public static event hook_OnCollect OnCollect { add => OnCollectHooks.Add(value); remove => OnCollectHooks.Remove(value); }
    }
    public static class SummitCheckpoint
    {
        public delegate void orig_Update(global::Celeste.SummitCheckpoint self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.SummitCheckpoint self);
        public static readonly HookList<orig_Update, hook_Update> UpdateHooks = new HookList<orig_Update, hook_Update>((hook, orig) => (self) => hook(orig, self));
        public static event hook_Update Update { add => UpdateHooks.Add(value); remove => UpdateHooks.Remove(value); }
    }
    public static class TextMenu
    {
        public delegate void orig_MoveSelection(global::Celeste.TextMenu self, int direction, bool wiggle);
        public delegate void hook_MoveSelection(orig_MoveSelection orig, global::Celeste.TextMenu self, int direction, bool wiggle);
        public static readonly HookList<orig_MoveSelection, hook_MoveSelection> MoveSelectionHooks = new HookList<orig_MoveSelection, hook_MoveSelection>((hook, orig) => (self, direction, wiggle) => hook(orig, self, direction, wiggle));
        public static event hook_MoveSelection MoveSelection { add => MoveSelectionHooks.Add(value); remove => MoveSelectionHooks.Remove(value); }
    }
    public static class TotalStrawberriesDisplay
    {
        public delegate void orig_Render(global::Celeste.TotalStrawberriesDisplay self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.TotalStrawberriesDisplay self);
        public static readonly HookList<orig_Render, hook_Render> RenderHooks = new HookList<orig_Render, hook_Render>((hook, orig) => (self) => hook(orig, self));
        public static event hook_Render Render { add => RenderHooks.Add(value); remove => RenderHooks.Remove(value); }
    }
    public static class UserIO
    {
        public delegate void orig_SaveHandler(bool file, bool settings);
        public delegate void hook_SaveHandler(orig_SaveHandler orig, bool file, bool settings);
        public static readonly HookList<orig_SaveHandler, hook_SaveHandler> SaveHandlerHooks = new HookList<orig_SaveHandler, hook_SaveHandler>((hook, orig) => (file, settings) => hook(orig, file, settings));
        public static event hook_SaveHandler SaveHandler { add => SaveHandlerHooks.Add(value); remove => SaveHandlerHooks.Remove(value); }
    }
}
