/*
 * Exception type whose only constructor takes a message string.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Content;

public sealed class TrialFileException : Exception {
    public TrialFileException(string message) : base(message) {
    }
}
