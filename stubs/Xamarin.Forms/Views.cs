// Stands in for the Xamarin.Forms views the library and the example use: Element, View, Label,
// Entry, Button, StackLayout and Keyboard.  What a view shows on the console is up to the page
// that holds it (see Page).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms
{
    public class Element
    {
        public Element Parent { get; set; }
    }

    public class View : Element
    {
        /// <summary>This view and the views it holds.</summary>
        internal virtual IEnumerable<View> Descendants()
        {
            yield return this;
        }

        /// <summary>The lines this view prints when its page is shown.</summary>
        internal virtual IEnumerable<string> ScreenTexts() => Array.Empty<string>();

        /// <summary>Called when the view's page has come to the top of the screen.</summary>
        internal virtual void OnPageOnTop()
        {
        }
    }

    public class Label : View
    {
        public string Text { get; set; }

        internal override IEnumerable<string> ScreenTexts() =>
            string.IsNullOrEmpty(Text) ? Array.Empty<string>() : new[] { Text };
    }

    public class Entry : View
    {
        public string Text { get; set; }
        public string Placeholder { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
    }

    public class Button : View
    {
        public string Text { get; set; }

        public event EventHandler Clicked;

        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class StackLayout : View
    {
        public StackLayout()
        {
            Children = new ChildList(this);
        }

        public IList<View> Children { get; }

        internal override IEnumerable<View> Descendants()
        {
            yield return this;
            foreach (var child in Children)
                foreach (var view in child.Descendants())
                    yield return view;
        }

        sealed class ChildList : Collection<View>
        {
            readonly Element _owner;

            public ChildList(Element owner) => _owner = owner;

            protected override void InsertItem(int index, View item)
            {
                item.Parent = _owner;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, View item)
            {
                item.Parent = _owner;
                base.SetItem(index, item);
            }
        }
    }

    public sealed class Keyboard
    {
        readonly string _name;

        Keyboard(string name) => _name = name;

        public static Keyboard Default { get; } = new Keyboard(nameof(Default));
        public static Keyboard Numeric { get; } = new Keyboard(nameof(Numeric));

        public override string ToString() => _name;
    }
}
