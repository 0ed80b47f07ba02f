/*
 * The values that the markup text interfaces take and raise: an edit, and the arguments of the
 * TextChanged and DirtyStateChanged events.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.DesignTools.Markup.Text
{
    public class TextChange
    {
        public TextChange(int location, int length, string text)
        {
            this.Location = location;
            this.Length = length;
            this.Text = text;
        }

        public int Location { get; private set; }
        public int Length { get; private set; }
        public string Text { get; private set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IList<ITextRange> oldTextRanges)
        {
            this.OldTextRanges = oldTextRanges;
        }

        public IList<ITextRange> OldTextRanges { get; private set; }
    }

    public class DirtyStateChangedEventArgs : EventArgs
    {
        public DirtyStateChangedEventArgs(bool isDirty)
        {
            this.IsDirty = isDirty;
        }

        public bool IsDirty { get; private set; }
    }
}
