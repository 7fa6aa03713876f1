using Monocle;

namespace Celeste.Mod.ClimbTrials.Commands;

/// <summary>Console helpers shared by the commands: the level lookup, the close and the logging.</summary>
public static class ConsoleOutput
{
    public static bool TryGetLevel(out Level level)
    {
        // Commands only work in gameplay; any other scene is reported on the console.
        if (Engine.Scene is Level foundLevel)
        {
            level = foundLevel;
            return true;
        }

        Engine.Commands.Log("not in a level");
        // Callers must use level only when this returns true.
        level = null!;
        return false;
    }

    /// <summary>Closes the console, marking Enter as held on the keyboard first.</summary>
    public static void Close()
    {
        // With Enter already down, the next update sees no fresh press, so the Enter that ran the
        // command does not also reach the game.
        MInput.Keyboard.CurrentState = new Microsoft.Xna.Framework.Input.KeyboardState(Microsoft.Xna.Framework.Input.Keys.Enter);
        Engine.Commands.Open = false;
    }

    /// <summary>Logs one line to the console and to log.txt.</summary>
    public static void Log(string tag, string line)
    {
        Engine.Commands.Log(line);
        Logger.Info(tag, line);
    }
}
