namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// One coded value of a frame: the column and axis it reads, how it is coded, and the rule that
/// predicts it.
/// </summary>
internal sealed record Field(
  string Name, Column Column, int Axis, FieldKind Kind, Predict Predict) {

  /// <summary>
  /// Fields.Groups finds fields by Name, so renaming one moves group bounds.
  /// </summary>
  public string Name { get; init; } = Name;
  public Column Column { get; init; } = Column;
  public int Axis { get; init; } = Axis;
  public FieldKind Kind { get; init; } = Kind;

  // The rule that predicts this field's value from earlier frames.
  public Predict Predict { get; init; } = Predict;
}
