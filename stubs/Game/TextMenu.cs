// A plain stand-in for the game's menu types the mod creates, so the mod compiles and runs outside
// the game. It is not the real menu: it draws nothing and takes no input; a host picks an item from
// Items and calls its OnPressed or OnValueChange itself.
using System;
using System.Collections.Generic;

namespace Celeste
{
    public class TextMenu
    {
        public List<Item> Items { get; } = new();

        public TextMenu Add(Item item)
        {
            Items.Add(item);
            return this;
        }

        public abstract class Item
        {
            public bool Disabled { get; set; }
            public Action? OnPressed;

            public Item Pressed(Action onPressed)
            {
                OnPressed = onPressed;
                return this;
            }
        }

        public class Button : Item
        {
            public Button(string label) => Label = label;

            public string Label { get; }
        }

        public abstract class Option<T> : Item
        {
            protected Option(string label) => Label = label;

            public string Label { get; }
            public int Index { get; set; }
            public Action<T>? OnValueChange;

            public Option<T> Change(Action<T> onValueChange)
            {
                OnValueChange = onValueChange;
                return this;
            }
        }

        /// <summary>Index 0 is off, 1 is on.</summary>
        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on) : base(label) => Index = on ? 1 : 0;
        }

        /// <summary>Index holds the current value; Values turns a value into its label.</summary>
        public class Slider : Option<int>
        {
            public Slider(string label, Func<int, string> values, int min, int max, int value) : base(label)
            {
                Values = values;
                Min = min;
                Max = max;
                Index = value;
            }

            public Func<int, string> Values { get; }
            public int Min { get; }
            public int Max { get; }
        }
    }
}
