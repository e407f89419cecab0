// The Player: the start of the game on the Unity stand-in. It plays the Unity player's part: boots
// the game, runs frames of 1/60 s and turns typed commands into clicks, keys and time.
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Landavel.Player
{
    public static class Program
    {
        public static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Engine.Boot(typeof(Game.GameBootstrap).Assembly);
            Engine.Frame();
            Console.WriteLine("Landavel is running. Commands: show, click N|LABEL, type NAME TEXT, key tab|enter, wait SECONDS, pause, resume, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                string arg = parts.Length > 1 ? parts[1].Trim() : "";
                if (parts[0] == "quit") break;
                Console.WriteLine(Run(parts[0], arg));
            }
            Engine.Quit();
            Console.WriteLine("quit");
        }

        static string Run(string command, string arg)
        {
            switch (command)
            {
                case "show":
                    return string.Join("\n", Screen.Lines());
                case "click":
                    var button = Screen.Find(arg);
                    if (button == null) return "no button " + arg;
                    if (!button.interactable) return $"'{Screen.Label(button)}' is disabled: not clicked";
                    string label = Screen.Label(button);
                    button.onClick.Invoke();
                    Engine.Frame();
                    return "clicked " + label;
                case "type":
                    var words = arg.Split(' ', 2);
                    var field = Screen.Field(words[0]);
                    if (field == null) return "no field " + words[0];
                    field.ActivateInputField();
                    field.text = words.Length > 1 ? words[1] : "";
                    return $"typed into {words[0]}";
                case "key":
                    if (!Keyboard.ByName.TryGetValue(arg, out var key)) return "no key " + arg + " (tab, enter)";
                    Keyboard.Press(key);
                    Engine.Frame();
                    return "pressed " + arg;
                case "wait":
                    if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return "wait SECONDS";
                    Engine.Wait(seconds);
                    return $"waited {seconds} s";
                case "pause":
                case "resume":
                    Engine.Pause(command == "pause");
                    Engine.Frame();
                    return command + "d";
                default:
                    return "unknown command: " + command;
            }
        }
    }
}
