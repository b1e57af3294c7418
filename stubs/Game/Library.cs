// Stand-in for the game's assemblies (TaleWorlds.Library, TaleWorlds.ScreenSystem): the game is a
// host program that is not on these machines; only what the module and the example call is here.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    /// <summary>
    /// The game's log: each line goes to standard error.
    /// </summary>
    public static class Debug
    {
        public static void Print(string message)
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>
    /// The stand-in's message log is text only, so a colour carries nothing.
    /// </summary>
    public struct Color
    {
    }

    public static class Colors
    {
        public static readonly Color Red = new Color();
        public static readonly Color Green = new Color();
    }

    public class InformationMessage
    {
        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }

        public string Information { get; }
        public Color Color { get; }
    }

    /// <summary>
    /// The on-screen message log: each message's text goes to standard output.
    /// </summary>
    public static class InformationManager
    {
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }

    public class ViewModel
    {
        public virtual void RefreshValues()
        {
        }

        public virtual void OnFinalize()
        {
        }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public abstract class GlobalLayer
    {
    }

    public static class ScreenManager
    {
        private static readonly List<GlobalLayer> _globalLayers = new List<GlobalLayer>();

        public static IReadOnlyList<GlobalLayer> GlobalLayers => _globalLayers;

        public static void AddGlobalLayer(GlobalLayer layer, bool isFocusable)
        {
            _globalLayers.Add(layer);
        }

        public static void RemoveGlobalLayer(GlobalLayer layer, bool releaseFocus)
        {
            _globalLayers.Remove(layer);
        }
    }
}
