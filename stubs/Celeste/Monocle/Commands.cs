// Stand-in for the engine's debug console (Monocle.Commands): runs [Command] methods by name with
// their arguments converted, and prints what is logged. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Monocle
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name;
        public string Help;

        public CommandAttribute(string name, string help)
        {
            Name = name;
            Help = help;
        }
    }

    public class Commands
    {
        public bool Enabled = true;
        public bool Open;
        private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> History = new List<string>();

        internal void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.GetCustomAttribute<CommandAttribute>() is CommandAttribute command)
                        commands[command.Name] = method;
        }

        /// <summary>
        /// Here a logged line goes to standard output and into History, where the engine's console
        /// adds it to the lines it draws when open.
        /// </summary>
        public void Log(object line)
        {
            string text = line?.ToString() ?? "null";
            History.Add(text);
            Console.WriteLine("[console] " + text);
        }

        public void ExecuteCommand(string command, string[] args)
        {
            On.Monocle.Commands.ExecuteCommandHooks.Chain((self, name, values) => self.orig_ExecuteCommand(name, values))(this, command, args);
        }

        private void orig_ExecuteCommand(string command, string[] args)
        {
            if (!commands.TryGetValue(command, out MethodInfo method))
            {
                Log($"Command '{command}' not found! Type 'help' for list of commands");
                return;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (i >= args.Length)
                    values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : type.IsValueType ? Activator.CreateInstance(type) : null;
                else if (type == typeof(string))
                    values[i] = args[i];
                else if (type == typeof(bool))
                    values[i] = args[i] == "1" || args[i].Equals("true", StringComparison.OrdinalIgnoreCase);
                else
                    values[i] = Convert.ChangeType(args[i], type, CultureInfo.InvariantCulture);
            }

            try
            {
                method.Invoke(null, values);
            }
            catch (TargetInvocationException exception)
            {
                Log(exception.InnerException?.ToString() ?? exception.ToString());
            }
        }

        /// <summary>
        /// UpdateOpen and UpdateClosed are empty here, so no key opens the console or types into
        /// it, where the engine's console reads the keyboard in them.
        /// </summary>
        public void UpdateOpen()
        {
        }

        public void UpdateClosed()
        {
        }

        /// <summary>
        /// Draws nothing, unlike the engine, which draws the open console.
        /// </summary>
        public void Render()
        {
        }
    }
}
