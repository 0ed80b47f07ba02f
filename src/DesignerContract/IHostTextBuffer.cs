/*
 * The contract of the host's text buffers: what the IDE that hosts the designer hands over, and
 * what TextBuffer forwards to.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.DesignTools.DesignerContract
{
    /// <summary>
    /// Has no members here; the tests expect TextBuffer to hand back the very object the host gives
    /// as EditorOptions.
    /// </summary>
    public interface IXamlEditorOptions
    {
    }

    /// <summary>
    /// In HostTextBuffer a range keeps its offsets in the version of the text it was made in, and
    /// Offset and Length are worked out in the version of the view it is read through; MapToBuffer
    /// returns null when the target is a view of a different buffer.
    /// </summary>
    public interface IHostTextRange
    {
        int Offset { get; }
        int Length { get; }
        IHostTextRange MapToBuffer(IHostReadOnlyTextBuffer buffer);
    }

    public interface IHostTextLocation
    {
        int Line { get; }
        int Column { get; }
    }

    /// <summary>
    /// In HostTextBuffer, text inserted exactly at the point moves the point past it: a point at 5
    /// reads 7 after "ab" is inserted at 0.
    /// </summary>
    public interface IHostTrackingPoint
    {
        int GetCurrentOffset();
    }

    /// <summary>
    /// HostTextView ends lines only at '\n', so a '\r' stays part of its line, and
    /// GetPositionFromLine throws ArgumentOutOfRangeException for a line past the last '\n'.
    /// </summary>
    public interface IHostReadOnlyTextBuffer
    {
        int Length { get; }
        string GetText(int offset, int length);
        int GetLineStartFromPosition(int offset);
        int GetPositionFromLine(int line);
        IHostTextLocation GetLocation(int offset);
        IHostTextRange CreateRange(int offset, int length);
        IHostTextRange FreezeRange(IHostTextRange range);
        IHostTrackingPoint CreateTrackingPoint(int offset);
    }

    /// <summary>
    /// HostTextBuffer holds TextChanged while a suspension or a strategy other than Unknown is in
    /// force, and its Dispose makes the buffer read-only, so later edits throw
    /// InvalidOperationException.
    /// </summary>
    public interface IHostTextBuffer : IHostReadOnlyTextBuffer, IDisposable
    {
        IXamlEditorOptions EditorOptions { get; }
        object CurrentSnapshot { get; }
        event EventHandler<HostTextChangedEventArgs> TextChanged;
        event EventHandler<HostDirtyStateChangedEventArgs> DirtyStateChanged;
        void MarkDirty();
        /// <summary>
        /// HostTextChangesTracker asks the predicate once for each edit as it is applied; a null
        /// predicate counts every edit.
        /// </summary>
        IHostTextChangesTracker RecordChanges(HostShouldTrackChange shouldTrackChange);
        /// <summary>
        /// Suspensions nest by count, and held TextChanged events go out when the last one is
        /// disposed; with useInitialSnapshot, CurrentSnapshot stays at the text as it stood when
        /// the first one began.
        /// </summary>
        IDisposable SuspendChanges(bool useInitialSnapshot);
        IHostReadOnlyTextBuffer Freeze();
        void SetText(int offset, int length, string text);
        /// <summary>
        /// In HostTextBuffer each change's offset and length refer to the text before the whole
        /// batch, not to the text left by the earlier changes.
        /// </summary>
        void SetBatchText(HostSetTextInfo[] changes, bool asOneEdit);
        bool IsReadOnly { get; }
        bool IsDirty { get; }
    }

    public delegate bool HostShouldTrackChange();

    /// <summary>
    /// ChangeStamp counts the accepted edits since creation or the last Reset, and that version is
    /// the original reference.
    /// </summary>
    public interface IHostTextChangesTracker : IDisposable
    {
        int ChangeStamp { get; }
        bool ContainsRangeDeletions { get; }
        IEnumerable<IHostTextRange> CreateChangeRanges();
        IHostTextRange CreateChangeRange();
        int GetOffsetInOriginalReference(int line, int column);
        bool IsChangedFromOriginalReference(int line, int column);
        bool HasChanged { get; }
        void Reset();
    }

    /// <summary>
    /// Replaces Length characters at Offset with Text, so a Length of 0 inserts and an empty Text
    /// deletes.
    /// </summary>
    public class HostSetTextInfo
    {
        public HostSetTextInfo(int offset, int length, string text)
        {
            this.Offset = offset;
            this.Length = length;
            this.Text = text;
        }

        public int Offset { get; private set; }
        public int Length { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// HostTextBuffer fills OldTextRanges with each edited span as it lay in the text before its
    /// batch.
    /// </summary>
    public class HostTextChangedEventArgs : EventArgs
    {
        public HostTextChangedEventArgs(IEnumerable<IHostTextRange> oldTextRanges)
        {
            this.OldTextRanges = oldTextRanges;
        }

        public IEnumerable<IHostTextRange> OldTextRanges { get; private set; }
    }

    public class HostDirtyStateChangedEventArgs : EventArgs
    {
        public HostDirtyStateChangedEventArgs(bool isDirty)
        {
            this.IsDirty = isDirty;
        }

        public bool IsDirty { get; private set; }
    }
}
