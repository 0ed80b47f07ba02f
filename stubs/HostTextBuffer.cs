/*
 * Stand-in for the IDE host's text buffer, which can't be had here: a string held in memory with
 * one history of edits. Every range, tracking point, frozen copy and change tracker keeps an offset
 * in the version of the text it was made in, and Map carries it forward or back through the
 * history to the version of the view it is read through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.DesignerContract.Remoting;

namespace Stubs
{
    /// <summary>
    /// Reading, ranges and points over one version of the text: the live buffer or a frozen copy.
    /// </summary>
    public abstract class HostTextView : IHostReadOnlyTextBuffer
    {
        internal HostTextBuffer Source;
        internal string Text;
        internal int Version;

        public int Length => this.Text.Length;

        public string GetText(int offset, int length) => this.Text.Substring(offset, length);

        public int GetLineStartFromPosition(int offset) => this.Text.AsSpan(0, offset).LastIndexOf('\n') + 1;

        public int GetPositionFromLine(int line)
        {
            int position = 0;
            for (int i = 0; i < line; i++)
            {
                position = this.Text.IndexOf('\n', position) + 1;
                if (position == 0)
                    throw new ArgumentOutOfRangeException(nameof(line));
            }
            return position;
        }

        public IHostTextLocation GetLocation(int offset) =>
            new HostTextLocation(this.Text.AsSpan(0, offset).Count('\n'), offset - this.GetLineStartFromPosition(offset));

        public IHostTextRange CreateRange(int offset, int length) => new HostTextRange(this, this.Version, offset, offset + length);

        public IHostTextRange FreezeRange(IHostTextRange range) => range.MapToBuffer(this is HostTextBuffer buffer ? buffer.Freeze() : this);

        public IHostTrackingPoint CreateTrackingPoint(int offset) => new HostTextRange(this, this.Version, offset, offset);
    }

    /// <summary>
    /// A read-only copy of the text as it stood in one version.
    /// </summary>
    public sealed class HostTextSnapshot : HostTextView, Microsoft.VisualStudio.DesignTools.Markup.Text.IMarkupTextSnapshot
    {
        internal HostTextSnapshot(HostTextBuffer source)
        {
            this.Source = source;
            this.Text = source.Text;
            this.Version = source.Version;
        }
    }

    public sealed class HostTextBuffer : HostTextView, IHostTextBuffer, ILocalTextBufferStrategy
    {
        readonly List<(int Offset, int Removed, int Inserted)> history = new();
        internal readonly List<HostTextChangesTracker> Trackers = new();
        readonly List<IHostTextRange> heldRanges = new();
        readonly Stack<TextBufferStrategy> strategies = new();
        int suspensions;
        HostTextSnapshot initialSnapshot;

        public HostTextBuffer(string text, bool isReadOnly, IXamlEditorOptions editorOptions)
        {
            this.Source = this;
            this.Text = text;
            this.IsReadOnly = isReadOnly;
            this.EditorOptions = editorOptions;
        }

        public IXamlEditorOptions EditorOptions { get; }
        public bool IsReadOnly { get; private set; }
        public bool IsDirty { get; private set; }
        public object CurrentSnapshot => this.initialSnapshot ?? this.Freeze();

        public event EventHandler<HostTextChangedEventArgs> TextChanged;
        public event EventHandler<HostDirtyStateChangedEventArgs> DirtyStateChanged;

        internal (int Offset, int Removed, int Inserted) this[int edit] => this.history[edit];

        /// <summary>
        /// Carries an offset from one version of the text to another. A place inside a replaced
        /// span goes to the start of its replacement, or with after to its end; so does a place at
        /// an insertion point.
        /// </summary>
        internal int Map(int offset, int fromVersion, int toVersion, bool after)
        {
            for (; fromVersion < toVersion; fromVersion++)
            {
                var edit = this.history[fromVersion];
                offset = Move(offset, edit.Offset, edit.Removed, edit.Inserted, after);
            }
            for (; fromVersion > toVersion; fromVersion--)
            {
                var edit = this.history[fromVersion - 1];
                offset = Move(offset, edit.Offset, edit.Inserted, edit.Removed, after);
            }
            return offset;
        }

        static int Move(int offset, int at, int oldLength, int newLength, bool after)
        {
            if (offset < at || offset == at && (oldLength > 0 || !after))
                return offset;
            if (offset >= at + oldLength)
                return offset + newLength - oldLength;
            return after ? at + newLength : at;
        }

        public IHostReadOnlyTextBuffer Freeze() => new HostTextSnapshot(this);

        public void SetText(int offset, int length, string text) => this.SetBatchText(new[] { new HostSetTextInfo(offset, length, text) }, true);

        /// <summary>
        /// Each change's offset is taken in the text before the batch. The stand-in always applies
        /// the batch as one edit and leaves asOneEdit unused.
        /// </summary>
        public void SetBatchText(HostSetTextInfo[] changes, bool asOneEdit)
        {
            if (this.IsReadOnly)
                throw new InvalidOperationException("The text buffer is read-only.");
            var before = new HostTextSnapshot(this);
            foreach (var change in changes)
            {
                int start = this.Map(change.Offset, before.Version, this.Version, true);
                int length = Math.Max(0, this.Map(change.Offset + change.Length, before.Version, this.Version, false) - start);
                this.Text = this.Text.Remove(start, length).Insert(start, change.Text);
                this.history.Add((start, length, change.Text.Length));
                this.Version++;
                this.heldRanges.Add(before.CreateRange(change.Offset, change.Length));
                foreach (var tracker in this.Trackers)
                    tracker.Count(this.Version - 1);
            }
            this.MarkDirty();
            this.RaiseTextChanged();
        }

        /// <summary>
        /// Raises the held old ranges once no suspension and no holding strategy is in force.
        /// </summary>
        void RaiseTextChanged()
        {
            if (this.suspensions > 0 || this.strategies.Count > 0 && this.strategies.Peek() != TextBufferStrategy.Unknown || this.heldRanges.Count == 0)
                return;
            var oldRanges = this.heldRanges.ToArray();
            this.heldRanges.Clear();
            this.TextChanged?.Invoke(this, new HostTextChangedEventArgs(oldRanges));
        }

        public void MarkDirty()
        {
            if (this.IsDirty)
                return;
            this.IsDirty = true;
            this.DirtyStateChanged?.Invoke(this, new HostDirtyStateChangedEventArgs(true));
        }

        public IHostTextChangesTracker RecordChanges(HostShouldTrackChange shouldTrackChange) => new HostTextChangesTracker(this, shouldTrackChange);

        public IDisposable SuspendChanges(bool useInitialSnapshot)
        {
            if (this.suspensions++ == 0 && useInitialSnapshot)
                this.initialSnapshot = new HostTextSnapshot(this);
            return new Suspension(() =>
            {
                if (--this.suspensions == 0)
                    this.initialSnapshot = null;
                this.RaiseTextChanged();
            });
        }

        public void PushNewStrategy(TextBufferStrategy strategy) => this.strategies.Push(strategy);

        public void PopCurrentStrategy()
        {
            this.strategies.Pop();
            this.RaiseTextChanged();
        }

        public void Dispose() => this.IsReadOnly = true;

        sealed class Suspension(Action end) : IDisposable
        {
            public void Dispose()
            {
                end?.Invoke();
                end = null;
            }
        }
    }

    sealed record HostTextLocation(int Line, int Column) : IHostTextLocation;

    /// <summary>
    /// A span kept in the version it was made in and read through a view: text inserted at either
    /// edge stays outside. As a tracking point it is empty.
    /// </summary>
    sealed class HostTextRange(HostTextView view, int version, int start, int end) : IHostTextRange, IHostTrackingPoint
    {
        public int Offset => view.Source.Map(start, version, view.Version, true);

        public int Length => Math.Max(0, view.Source.Map(end, version, view.Version, false) - this.Offset);

        public int GetCurrentOffset() => this.Offset;

        public IHostTextRange MapToBuffer(IHostReadOnlyTextBuffer buffer) =>
            buffer is HostTextView other && other.Source == view.Source ? new HostTextRange(other, version, start, end) : null;
    }

    /// <summary>
    /// Counts the edits, from the original reference on, for which the predicate returns true.
    /// </summary>
    sealed class HostTextChangesTracker : IHostTextChangesTracker
    {
        readonly HostTextBuffer buffer;
        readonly HostShouldTrackChange shouldTrackChange;
        readonly List<int> counted = new();
        int reference;

        public HostTextChangesTracker(HostTextBuffer buffer, HostShouldTrackChange shouldTrackChange)
        {
            this.buffer = buffer;
            this.shouldTrackChange = shouldTrackChange;
            this.Reset();
            buffer.Trackers.Add(this);
        }

        internal void Count(int edit)
        {
            if (this.shouldTrackChange?.Invoke() ?? true)
                this.counted.Add(edit);
        }

        public int ChangeStamp => this.counted.Count;
        public bool HasChanged => this.counted.Count > 0;
        public bool ContainsRangeDeletions => this.counted.Any(edit => this.buffer[edit].Removed > 0);

        public IEnumerable<IHostTextRange> CreateChangeRanges() =>
            this.counted.Select(edit => new HostTextRange(this.buffer, edit + 1, this.buffer[edit].Offset, this.buffer[edit].Offset + this.buffer[edit].Inserted)).ToList();

        public IHostTextRange CreateChangeRange()
        {
            var ranges = this.CreateChangeRanges();
            if (!ranges.Any())
                return null;
            int start = ranges.Min(range => range.Offset);
            return this.buffer.CreateRange(start, ranges.Max(range => range.Offset + range.Length) - start);
        }

        public int GetOffsetInOriginalReference(int line, int column) =>
            this.buffer.Map(this.buffer.GetPositionFromLine(line) + column, this.buffer.Version, this.reference, false);

        public bool IsChangedFromOriginalReference(int line, int column)
        {
            int offset = this.buffer.GetPositionFromLine(line) + column;
            return this.CreateChangeRanges().Any(range => range.Offset <= offset && offset < range.Offset + range.Length);
        }

        public void Reset()
        {
            this.reference = this.buffer.Version;
            this.counted.Clear();
        }

        public void Dispose() => this.buffer.Trackers.Remove(this);
    }
}
