/*
 * Presents a host text buffer through the markup text interfaces. Each operation is forwarded to
 * IHostTextBuffer, and the host ranges, change trackers, locations and tracking points it returns
 * are wrapped in the nested adapter classes. The two events are relayed lazily: a single host
 * handler is attached when the first markup subscriber arrives and detached when the last one
 * leaves, and each host event argument is converted to its markup counterpart. Freeze hands back a
 * FrozenTextBuffer over a read-only host snapshot, which reuses the same range, location and
 * tracking-point adapters. Edit-mode strategies reach the host only when it implements the local
 * strategy interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.Markup.Text;
using Microsoft.VisualStudio.DesignTools.Utility;
using DC = Microsoft.VisualStudio.DesignTools.DesignerContract;

namespace Microsoft.VisualStudio.DesignTools.Xaml.LanguageService
{
    /// <summary>
    /// The adapter that the rest of the markup tooling edits through; the debugger display reads
    /// the host length directly.
    /// </summary>
    [DebuggerDisplay("len:{hostTextBuffer.Length}")]
    public sealed class TextBuffer : ITextBuffer, IReadableSelectableTextBuffer, IReadableTextBuffer, ITextBufferStrategy, IDisposable
    {
        private IHostTextBuffer hostTextBuffer;
        /// <summary>
        /// Decides whether Dispose also disposes the host buffer; the single-argument constructor
        /// sets it to true.
        /// </summary>
        private bool isHostTextBufferOwner;
        /// <summary>
        /// Holds the markup subscribers; while it is null no handler is attached to the host event.
        /// </summary>
        private EventHandler<TextChangedEventArgs> textChanged;
        private EventHandler<DirtyStateChangedEventArgs> dirtyStateChanged;

        public TextBuffer(IHostTextBuffer hostTextBuffer)
            : this(hostTextBuffer, true)
        { }

        /// <summary>
        /// Passing false lets several adapters share one host buffer without any of them disposing
        /// it.
        /// </summary>
        public TextBuffer(IHostTextBuffer hostTextBuffer, bool isHostTextBufferOwner)
        {
            this.hostTextBuffer = hostTextBuffer;
            this.isHostTextBufferOwner = isHostTextBufferOwner;
        }

        /// <summary>
        /// Detaches the host handlers that markup subscribers hold. Afterwards Length reports 0,
        /// EditorOptions null and removing a subscriber does nothing more, while the other members
        /// still use the host buffer field directly.
        /// </summary>
        public void Dispose()
        {
            if (this.textChanged != null)
                this.hostTextBuffer?.TextChanged -= this.HostTextBuffer_TextChanged;
            if (this.dirtyStateChanged != null)
                this.hostTextBuffer?.DirtyStateChanged -= this.HostTextBuffer_DirtyStateChanged;
            if (this.isHostTextBufferOwner)
                this.hostTextBuffer?.Dispose();
            this.hostTextBuffer = null;
            GC.SuppressFinalize(this);
        }

        internal IHostTextBuffer HostTextBuffer
        {
            get
            {
                return this.hostTextBuffer;
            }
        }
        public IXamlEditorOptions EditorOptions
        {
            get
            {
                return this.hostTextBuffer?.EditorOptions;
            }
        }

        public IMarkupTextSnapshot CurrentSnapshot
        {
            get
            {
                // The as-cast yields null when the host snapshot does not implement
                // IMarkupTextSnapshot.
                return this.hostTextBuffer.CurrentSnapshot as IMarkupTextSnapshot;
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged
        {
            add
            {
                // Checking for null before adding means the host handler is attached once, on the
                // first subscriber only, so the host never raises the event twice per change.
                if (this.textChanged == null)
                    this.hostTextBuffer.TextChanged += this.HostTextBuffer_TextChanged;
                this.textChanged += value;
            }
            remove
            {
                this.textChanged -= value;
                // Detaches from the host only once the last subscriber has been removed, which
                // keeps the attach and detach counts paired.
                if (this.textChanged == null)
                    this.hostTextBuffer?.TextChanged -= this.HostTextBuffer_TextChanged;
            }
        }

        public event EventHandler<DirtyStateChangedEventArgs> DirtyStateChanged
        {
            add
            {
                if (this.dirtyStateChanged == null)
                    this.hostTextBuffer.DirtyStateChanged += this.HostTextBuffer_DirtyStateChanged;
                this.dirtyStateChanged += value;
            }
            remove
            {
                this.dirtyStateChanged -= value;
                if (this.dirtyStateChanged == null)
                    this.hostTextBuffer?.DirtyStateChanged -= this.HostTextBuffer_DirtyStateChanged;
            }
        }

        public void MarkDirty()
        {
            this.hostTextBuffer.MarkDirty();
        }

        /// <summary>
        /// Each host range is wrapped in a TextRange, and the array is built once so every
        /// subscriber receives the same converted ranges.
        /// </summary>
        void HostTextBuffer_TextChanged(object sender, HostTextChangedEventArgs e)
        {
            if (this.textChanged != null)
            {
                TextRange[] oldRanges = e.OldTextRanges.Select(range => new TextRange(range)).ToArray();
                this.textChanged(this, new TextChangedEventArgs(oldRanges));
            }
        }

        void HostTextBuffer_DirtyStateChanged(object sender, HostDirtyStateChangedEventArgs e)
        {
            if (this.dirtyStateChanged != null)
                this.dirtyStateChanged(this, new DirtyStateChangedEventArgs(e.IsDirty));
        }

        /// <summary>
        /// The argument must be a TextRange from this class; the direct cast throws for any other
        /// ITextRange, unlike FrozenTextBuffer.FreezeRange.
        /// </summary>
        public ITextRange FreezeRange(ITextRange textRange)
        {
            var hostRange = this.hostTextBuffer.FreezeRange(((TextRange)textRange).HostRange);
            return new TextRange(hostRange);
        }

        public ITextChangesTracker RecordChanges(ShouldTrackChange shouldTrackChange)
        {
            HostShouldTrackChange hostTrackChange = null;
            // A null predicate is passed on as null; otherwise it is wrapped, because a delegate
            // of one type cannot be converted to another delegate type with the same signature.
            if (shouldTrackChange != null)
            {
                hostTrackChange =
                    () =>
                    {
                        return shouldTrackChange();
                    };
            }
            var hostTracker = this.hostTextBuffer.RecordChanges(hostTrackChange);
            // The caller owns the returned tracker and disposes it, which disposes the host
            // tracker.
            return new TextChangeTracker(hostTracker);
        }

        public IDisposable SuspendChanges(bool useInitialSnapshot)
        {
            // The host's own IDisposable is returned unchanged, so its lifetime belongs to the
            // caller.
            return this.hostTextBuffer.SuspendChanges(useInitialSnapshot);
        }

        public IReadableSelectableTextBuffer Freeze()
        {
            var frozenHostTextBuffer = this.hostTextBuffer.Freeze();
            // The frozen buffer wraps the host's read-only copy, so later edits to this buffer do
            // not change what it returns.
            return new FrozenTextBuffer(frozenHostTextBuffer);
        }

        public int GetLineStartFromPosition(int offset)
        {
            return this.hostTextBuffer.GetLineStartFromPosition(offset);
        }

        public int GetPositionFromLine(int line)
        {
            return this.hostTextBuffer.GetPositionFromLine(line);
        }

        public ITextLocation GetLocation(int offset)
        {
            // Line and column are not computed here; TextLocation asks the host only when one of
            // them is first read.
            return new TextLocation(this.hostTextBuffer, offset);
        }

        public void SetText(int offset, int length, string text)
        {
            this.hostTextBuffer.SetText(offset, length, text);
        }

        public void SetText(IList<TextChange> changes)
        {
            // Each TextChange becomes a HostSetTextInfo in the same order, and the whole list is
            // applied as one host batch rather than change by change.
            HostSetTextInfo[] hostChanges = new HostSetTextInfo[changes.Count];
            for (int i = 0; i < changes.Count; i++)
            {
                hostChanges[i] = new HostSetTextInfo(changes[i].Location, changes[i].Length, changes[i].Text);
            }
            this.hostTextBuffer.SetBatchText(hostChanges, true);
        }

        public ITextRange CreateRange(int offset, int length)
        {
            var hostRange = this.hostTextBuffer.CreateRange(offset, length);
            return new TextRange(hostRange);
        }

        public ITrackingPoint CreateTrackingPoint(int offset)
        {
            return new TrackingPoint(this.hostTextBuffer, offset);
        }

        public string GetText(int offset, int length)
        {
            return this.hostTextBuffer.GetText(offset, length);
        }

        public int Length
        {
            get
            {
                // Guards against a disposed buffer, e.g. a debugger display or a caller reading
                // Length after Dispose gets 0.
                if (this.hostTextBuffer == null)
                    return 0;
                return this.hostTextBuffer.Length;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this.hostTextBuffer.IsReadOnly;
            }
        }

        public bool IsDirty
        {
            get
            {
                return this.hostTextBuffer.IsDirty;
            }
        }

        public void PushNewStrategy(TextBufferStrategy strategy)
        {
            // Hosts that do not implement the local strategy interface ignore the request, and
            // PopCurrentStrategy checks the same way, so push and pop stay symmetric.
            var localStrategy = this.hostTextBuffer as DC.Remoting.ILocalTextBufferStrategy;
            if (localStrategy != null)
            {
                var hostStrategy = ConvertTextBufferStrategy(strategy);
                localStrategy.PushNewStrategy(hostStrategy);
            }
        }

        public void PopCurrentStrategy()
        {
            var localStrategy = this.hostTextBuffer as DC.Remoting.ILocalTextBufferStrategy;
            if (localStrategy != null)
                localStrategy.PopCurrentStrategy();
        }

        /// <summary>
        /// Any value other than Suspended and BatchText maps to Unknown.
        /// </summary>
        static DC.Remoting.TextBufferStrategy ConvertTextBufferStrategy(TextBufferStrategy strategy)
        {
            switch (strategy)
            {
                case TextBufferStrategy.Suspended:
                    return DC.Remoting.TextBufferStrategy.Suspended;
                case TextBufferStrategy.BatchText:
                    return DC.Remoting.TextBufferStrategy.BatchText;
                default:
                    return DC.Remoting.TextBufferStrategy.Unknown;
            }
        }

        /// <summary>
        /// Exposes a host change tracker through the markup tracker interface.
        /// </summary>
        class TextChangeTracker : ITextChangesTracker
        {
            IHostTextChangesTracker hostTracker;

            public TextChangeTracker(IHostTextChangesTracker hostTracker)
            {
                this.hostTracker = hostTracker;
            }

            public int ChangeStamp
            {
                get
                {
                    return this.hostTracker.ChangeStamp;
                }
            }

            public bool ContainsRangeDeletions
            {
                get
                {
                    return this.hostTracker.ContainsRangeDeletions;
                }
            }

            public IEnumerable<ITextRange> GetChangeRanges()
            {
                var hostRanges = this.hostTracker.CreateChangeRanges();
                // Iterator body: the host's CreateChangeRanges runs only when the result is
                // enumerated, and again for each new enumeration.
                foreach (var hostRange in hostRanges)
                {
                    yield return new TextRange(hostRange);
                }
            }

            public ITextRange GetChanges()
            {
                var hostRange = this.hostTracker.CreateChangeRange();
                return new TextRange(hostRange);
            }

            public int GetOffsetInOriginalReference(int line, int column)
            {
                return this.hostTracker.GetOffsetInOriginalReference(line, column);
            }

            public bool IsChangedFromOriginalReference(int line, int column)
            {
                return this.hostTracker.IsChangedFromOriginalReference(line, column);
            }

            public bool HasChanged
            {
                get
                {
                    return this.hostTracker.HasChanged;
                }
            }

            public void Reset()
            {
                this.hostTracker.Reset();
            }

            public void Dispose()
            {
                // Clearing the field makes a second Dispose do nothing.
                if (this.hostTracker != null)
                {
                    this.hostTracker.Dispose();
                    this.hostTracker = null;
                }
            }
        }

        /// <summary>
        /// Computes line and column on first use and then caches the host location.
        /// </summary>
        class TextLocation : ITextLocation
        {
            private IHostTextLocation hostLocation;
            private IHostReadOnlyTextBuffer buffer;
            private int offset;

            public TextLocation(IHostReadOnlyTextBuffer buffer, int offset)
            {
                this.buffer = buffer;
                this.offset = offset;
            }

            public int Line
            {
                get
                {
                    this.EnsureLocation();
                    return this.hostLocation.Line;
                }
            }

            public int Column
            {
                get
                {
                    this.EnsureLocation();
                    return this.hostLocation.Column;
                }
            }

            /// <summary>
            /// If the host returns null, the buffer reference is kept and the next Line or Column
            /// read tries again.
            /// </summary>
            private void EnsureLocation()
            {
                if (this.hostLocation == null)
                {
                    this.hostLocation = buffer.GetLocation(this.offset);
                    if (this.hostLocation != null)
                        this.buffer = null; //TrackingHostLocation internally computes values.  We no longer need to reference the HostTextBuffer
                }
            }

            public override bool Equals(object obj)
            {
                ITextLocation other = obj as ITextLocation;
                if (other == null)
                    return false;

                // Only line and column are compared, so locations from different buffers with the
                // same line and column are equal; both sides are resolved through the host.
                return this.Line == other.Line &&
                       this.Column == other.Column;
            }

            public override int GetHashCode()
            {
                return this.Line ^ this.Column;
            }
        }

        [DebuggerDisplay("offset:{hostTrackingPoint.GetCurrentOffset()}")]
        internal sealed class TrackingPoint : ITrackingPoint
        {
            private IHostTrackingPoint hostTrackingPoint;

            public TrackingPoint(IHostReadOnlyTextBuffer buffer, int offset)
            {
                // The host point is created immediately, so it follows edits from construction
                // onward.
                this.hostTrackingPoint = buffer.CreateTrackingPoint(offset);
            }

            public int GetCurrentPosition()
            {
                return this.hostTrackingPoint.GetCurrentOffset();
            }
        }

        /// <summary>
        /// Wraps a host range; a null host range reports Length 0 and Offset -1, which is what
        /// GetRangeForBuffer produces for an unsupported buffer.
        /// </summary>
        [DebuggerDisplay("[{Offset}, {Offset + Length})")]
        internal sealed class TextRange : ITextRange, IMappingTextRange
        {
            private IHostTextRange hostRange;

            public TextRange(IHostTextRange hostRange)
            {
                this.hostRange = hostRange;
            }

            internal IHostTextRange HostRange
            {
                get
                {
                    return this.hostRange;
                }
            }
            public int Length
            {
                get
                {
                    if (this.hostRange == null)
                        return 0;
                    return this.hostRange.Length;
                }
            }


            public int Offset
            {
                get
                {
                    if (this.hostRange == null)
                        return -1;
                    return this.hostRange.Offset;
                }
            }

            ITextRange IMappingTextRange.GetRangeForBuffer(ITextBuffer textBuffer)
            {
                IHostTextRange hostTextRange = null;
                // Both live and frozen buffers are handled; for any other buffer type
                // hostTextRange stays null and the returned range has Offset -1 and Length 0.
                if (textBuffer is TextBuffer)
                {
                    hostTextRange = this.hostRange.MapToBuffer(((TextBuffer)textBuffer).hostTextBuffer);
                }

                if (textBuffer is FrozenTextBuffer)
                {
                    hostTextRange = this.hostRange.MapToBuffer(((FrozenTextBuffer)textBuffer).HostTextBuffer);
                }

                return new TextRange(hostTextRange);
            }
        }

        /// <summary>
        /// Read-only view over a host snapshot, returned by TextBuffer.Freeze.
        /// </summary>
        class FrozenTextBuffer : IReadableSelectableTextBuffer, IReadableTextBuffer
        {
            private IHostReadOnlyTextBuffer hostTextBuffer;

            internal FrozenTextBuffer(IHostReadOnlyTextBuffer hostTextBuffer)
            {
                this.hostTextBuffer = hostTextBuffer;
            }

            public ITextRange CreateRange(int offset, int length)
            {
                var hostRange = this.hostTextBuffer.CreateRange(offset, length);
                return new TextRange(hostRange);
            }

            public ITextRange FreezeRange(ITextRange textRange)
            {
                TextRange range = textRange as TextRange;
                // A range from another implementation is rebuilt from its Offset and Length on
                // this snapshot, so any ITextRange is accepted here.
                if (range == null)
                    range = new TextRange(this.hostTextBuffer.CreateRange(textRange.Offset, textRange.Length));

                var hostRange = this.hostTextBuffer.FreezeRange(range.HostRange);
                return new TextRange(hostRange);
            }

            public int GetLineStartFromPosition(int offset)
            {
                return this.hostTextBuffer.GetLineStartFromPosition(offset);
            }

            public int GetPositionFromLine(int line)
            {
                return this.hostTextBuffer.GetPositionFromLine(line);
            }

            public ITextLocation GetLocation(int offset)
            {
                return new TextLocation(this.hostTextBuffer, offset);
            }

            public IReadableSelectableTextBuffer Freeze()
            {
                // Already frozen, so freezing again returns the same instance.
                return this;
            }

            public string GetText(int offset, int length)
            {
                return this.hostTextBuffer.GetText(offset, length);
            }

            public int Length
            {
                get
                {
                    return this.hostTextBuffer.Length;
                }
            }

            internal IHostReadOnlyTextBuffer HostTextBuffer
            {
                get
                {
                    return this.hostTextBuffer;
                }
            }

            public ITrackingPoint CreateTrackingPoint(int offset)
            {
                return new TrackingPoint(this.hostTextBuffer, offset);
            }
        }
    }
}
