/*
 * Lists the coded fields of a frame and builds the hashed contexts their values are learned under.
 * A field's index in InCodingOrder seeds its value context, HitContextOf builds on that value
 * context, and RepeatContextOf builds on the hit context. GroupOfField maps each field index to
 * one of the ranges in Groups, or to NoGroup.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal static class Fields {
  /// <summary>
  /// The group of a field that belongs to no group.
  /// </summary>
  public const int NoGroup = -1;

  /// <summary>
  /// Predictions of 256 and above all share one context, so each field has at most 257 prediction
  /// contexts.
  /// </summary>
  private const uint PredictionCap = 256;

  // Player states above this share one context.
  public const uint StateCap = 31;
  /// <summary>
  /// The field argument indexes InCodingOrder and seeds the context along with the value kind. The
  /// state is read at this same frame and capped, so states 31 and above share one context. A
  /// negative frame reads as state 0.
  /// </summary>
  public static uint ValueContextOf(FrameTable table, int frame, int field, uint prediction) {
    uint context = Coder.Extend((uint)ContextKind.Value, field);
    Field target = InCodingOrder[field];
    int state = (int)Math.Min(table.Get(Column.State, frame, FrameTable.XAxis), StateCap);

    // Coordinates ignore the prediction entirely. Each step is clamped to -8..8, so a step of 9
    // and a step of 40 both give the context of 8.
    if (target.Kind == FieldKind.Coordinate) {
      // A coordinate's context is its last three steps on its own axis and the player's state.
      int recent = Coordinates.ClampStep(Coordinates.LastStep(table, frame, target.Axis));
      int before = Coordinates.ClampStep(Coordinates.LastStep(table, frame - 1, target.Axis));
      int beforeThat = Coordinates.ClampStep(Coordinates.LastStep(table, frame - 2, target.Axis));
      context = Coder.Extend(Coder.Extend(context, recent), before);
      return Coder.Extend(Coder.Extend(context, state), beforeThat);
    }

    uint cappedPrediction = Math.Min(prediction, PredictionCap);
    uint predictionSignal = Coder.Extend(context, (int)cappedPrediction);

    // Only AnimId and ScaleX mix the player's state into the prediction context. Other fields that
    // are not coordinates use the prediction alone.
    return target.Column is Column.AnimId or Column.ScaleX
      ? Coder.Extend(predictionSignal, state)
      : predictionSignal;
  }
  /// <summary>
  /// Mixes the value context, missAge, whether the prediction differs, and frameParts onto a
  /// hit-kind seed, in that order. Changing any of these inputs or their order gives a different
  /// context, and so a different learned chance.
  /// </summary>
  public static uint HitContextOf(uint valueContext, int missAge, bool predictionDiffers, int frameParts) {
    return Coder.Extend(Coder.Extend(Coder.Extend(Coder.Extend((uint)ContextKind.Hit, (int)valueContext), missAge),
      predictionDiffers ? 1 : 0), frameParts);
  }
  /// <summary>
  /// Built from the hit context alone, so repeats are learned separately for each distinct hit
  /// context.
  /// </summary>
  public static uint RepeatContextOf(uint hitContext) {
    return Coder.Extend((uint)ContextKind.Repeat, (int)hitContext);
  }

  // The fields of a frame in the order they are coded, each with the rule that predicts it.
  public static readonly Field[] InCodingOrder = [
    new("MoveX", Column.MoveX, FrameTable.XAxis, FieldKind.Number, GameRules.PredictFrameBefore(Column.MoveX)),
    new("MoveY", Column.MoveY, FrameTable.XAxis, FieldKind.Number, GameRules.PredictFrameBefore(Column.MoveY)),
    new("Held", Column.Held, FrameTable.XAxis, FieldKind.Bits, GameRules.PredictHeld),
    new("Pressed", Column.Pressed, FrameTable.XAxis, FieldKind.Bits, GameRules.PredictPressed),
    new("Released", Column.Released, FrameTable.XAxis, FieldKind.Bits, GameRules.PredictReleased),

    new("GrabToggle", Column.GrabToggle, FrameTable.XAxis, FieldKind.Number,
      GameRules.PredictFrameBefore(Column.GrabToggle)),
    new("GliderMoveY", Column.GliderMoveY, FrameTable.XAxis, FieldKind.Number, GameRules.PredictGliderMoveY),

    new("Binds", Column.Binds, FrameTable.XAxis, FieldKind.Bits, GameRules.PredictFrameBefore(Column.Binds)),

    new("AimX", Column.Aim, FrameTable.XAxis, FieldKind.Float, GameRules.PredictAimX),
    new("AimY", Column.Aim, FrameTable.YAxis, FieldKind.Float, GameRules.PredictAimY),
    new("FeatherX", Column.Feather, FrameTable.XAxis, FieldKind.Float, GameRules.PredictFeatherX),
    new("FeatherY", Column.Feather, FrameTable.YAxis, FieldKind.Float, GameRules.PredictFeatherY),

    new("HasPlayer", Column.HasPlayer, FrameTable.XAxis, FieldKind.Number,
      GameRules.PredictFrameBefore(Column.HasPlayer)),

    new("State", Column.State, FrameTable.XAxis, FieldKind.Number,
      GameRules.PredictFrameBefore(Column.State)),
    new("Dashes", Column.Dashes, FrameTable.XAxis, FieldKind.Number, GameRules.PredictDashes),
    new("DashDir", Column.DashDir, FrameTable.XAxis, FieldKind.Number, GameRules.PredictDashDir),

    new("Flags", Column.Flags, FrameTable.XAxis, FieldKind.Bits, GameRules.PredictFlags),

    new("PositionX", Column.Position, FrameTable.XAxis, FieldKind.Coordinate, GameRules.PredictPositionX),
    new("PositionY", Column.Position, FrameTable.YAxis, FieldKind.Coordinate, GameRules.PredictPositionY),

    new("ScaleX", Column.ScaleX, FrameTable.XAxis, FieldKind.Number, GameRules.PredictScaleX),
    new("ScaleY", Column.ScaleY, FrameTable.XAxis, FieldKind.Number, GameRules.PredictScaleY),

    new("Stamina", Column.Stamina, FrameTable.XAxis, FieldKind.Float, GameRules.PredictStamina),

    new("AnimId", Column.AnimId, FrameTable.XAxis, FieldKind.Number, GameRules.PredictAnimId),
    new("AnimFrame", Column.AnimFrame, FrameTable.XAxis, FieldKind.Number, GameRules.PredictAnimFrame)];

  // Each group runs from its first field to its last, in coding order.
  private static readonly (string, string)[] Groups = [
    ("MoveX", "Released"),
    ("GrabToggle", "FeatherY"),
    ("HasPlayer", "Flags"),
    ("ScaleX", "Stamina"),
    ("AnimId", "AnimFrame")];
  public static readonly int GroupCount = Groups.Length;
  /// <summary>
  /// Static fields initialize in text order. This field must stay below InCodingOrder and Groups,
  /// which MapFieldsToGroups reads; above them, it would find them null.
  /// </summary>
  public static readonly int[] GroupOfField = MapFieldsToGroups();

  /// <summary>
  /// Every field from a group's first name to its last gets that group's index, and the rest stay
  /// NoGroup. For example, HasPlayer..Flags gives indices 12 to 16 group 2, and PositionX and
  /// PositionY (17 and 18) are the only fields with no group. Both names must match a Field name,
  /// since FindIndex returns -1 for an unknown one.
  /// </summary>
  private static int[] MapFieldsToGroups() {
    int[] groupOfField = new int[InCodingOrder.Length];
    Array.Fill(groupOfField, NoGroup);
    for (int group = 0; group < Groups.Length; group++) {
      int first = Array.FindIndex(InCodingOrder, field => field.Name == Groups[group].Item1);
      int last = Array.FindIndex(InCodingOrder, field => field.Name == Groups[group].Item2);
      for (int field = first; field <= last; field++) {
        groupOfField[field] = group;
      }
    }
    return groupOfField;
  }
}
