/*
 * The markup text interfaces that the markup tooling reads and edits text through; TextBuffer
 * implements them over a host text buffer.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.DesignTools.DesignerContract;

namespace Microsoft.VisualStudio.DesignTools.Markup.Text
{
    public interface ITextRange
    {
        int Offset { get; }
        int Length { get; }
    }

    /// <summary>
    /// In the tests, mapping a frozen range onto its own buffer gives its current span, while
    /// mapping onto an unrelated buffer gives offset -1 and length 0 rather than null.
    /// </summary>
    public interface IMappingTextRange
    {
        ITextRange GetRangeForBuffer(ITextBuffer textBuffer);
    }

    public interface ITextLocation
    {
        int Line { get; }
        int Column { get; }
    }

    /// <summary>
    /// In the tests a point made at 5 reads 7 after two characters are inserted at 0.
    /// </summary>
    public interface ITrackingPoint
    {
        int GetCurrentPosition();
    }

    public interface IMarkupTextSnapshot
    {
    }

    /// <summary>
    /// In the tests lines end only at '\n', so in "\nab\r\ncd\nef" the third line starts at 8 and
    /// position 6 lies on a line starting at 5.
    /// </summary>
    public interface IReadableTextBuffer
    {
        int Length { get; }
        string GetText(int offset, int length);
        int GetLineStartFromPosition(int offset);
        int GetPositionFromLine(int line);
        ITextLocation GetLocation(int offset);
        ITrackingPoint CreateTrackingPoint(int offset);
    }

    /// <summary>
    /// The tests expect FreezeRange on the live buffer to throw InvalidCastException for a range
    /// TextBuffer did not make, and Freeze on a frozen buffer to return that same buffer.
    /// </summary>
    public interface IReadableSelectableTextBuffer : IReadableTextBuffer
    {
        ITextRange CreateRange(int offset, int length);
        ITextRange FreezeRange(ITextRange textRange);
        IReadableSelectableTextBuffer Freeze();
    }

    /// <summary>
    /// In the tests, SetText with a list takes every location in the text before the list, applies
    /// the changes in list order and raises TextChanged once.
    /// </summary>
    public interface ITextBuffer : IReadableSelectableTextBuffer
    {
        IXamlEditorOptions EditorOptions { get; }
        IMarkupTextSnapshot CurrentSnapshot { get; }
        event EventHandler<TextChangedEventArgs> TextChanged;
        event EventHandler<DirtyStateChangedEventArgs> DirtyStateChanged;
        void MarkDirty();
        ITextChangesTracker RecordChanges(ShouldTrackChange shouldTrackChange);
        IDisposable SuspendChanges(bool useInitialSnapshot);
        void SetText(int offset, int length, string text);
        void SetText(IList<TextChange> changes);
        bool IsReadOnly { get; }
        bool IsDirty { get; }
    }

    /// <summary>
    /// Unlike the DesignerContract.Remoting enum of the same name, this has no Unknown member; in
    /// the tests both values hold TextChanged until the strategy is popped.
    /// </summary>
    public enum TextBufferStrategy
    {
        Suspended,
        BatchText
    }

    public interface ITextBufferStrategy
    {
        void PushNewStrategy(TextBufferStrategy strategy);
        void PopCurrentStrategy();
    }

    /// <summary>
    /// In the tests a null predicate counts every edit.
    /// </summary>
    public delegate bool ShouldTrackChange();

    /// <summary>
    /// In the tests GetChanges gives one span covering every recorded change, and
    /// GetOffsetInOriginalReference maps a line and column back to the text at creation or the last
    /// Reset.
    /// </summary>
    public interface ITextChangesTracker : IDisposable
    {
        int ChangeStamp { get; }
        bool ContainsRangeDeletions { get; }
        IEnumerable<ITextRange> GetChangeRanges();
        ITextRange GetChanges();
        int GetOffsetInOriginalReference(int line, int column);
        bool IsChangedFromOriginalReference(int line, int column);
        bool HasChanged { get; }
        void Reset();
    }
}
