/*
 * Checks TextBuffer over a HostTextBuffer, and over hosts built with DispatchProxy that implement
 * only one interface. The tests cover reading and line arithmetic, single and batch edits, event
 * forwarding, ranges, tracking points and frozen views, change tracking, suspensions and
 * strategies, and who disposes the host. Most tests build a buffer with Over, edit it through
 * TextBuffer or the host, and assert both the values read back and the events raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.Markup.Text;
using Microsoft.VisualStudio.DesignTools.Xaml.LanguageService;
using Stubs;
using Xunit;

public class TextBufferTests
{
    /// <summary>
    /// A host object that implements only the interface it is made for and answers every call
    /// with a plain object.
    /// </summary>
    public class BareHost : DispatchProxy
    {
        /// <summary>
        /// Gives a new object for any call, so each test that uses it asserts what TextBuffer does
        /// when the host's answers carry no usable type.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => new object();
    }

    /// <summary>
    /// A range TextBuffer did not make: the live buffer's FreezeRange rejects it, while a frozen
    /// view returns a range with the same offset and length.
    /// </summary>
    record Span(int Offset, int Length) : ITextRange;

    /// <summary>
    /// The one-argument constructor, which the last test shows disposes the host together with the
    /// buffer.
    /// </summary>
    static TextBuffer Over(string text) => new TextBuffer(new HostTextBuffer(text, false, null));

    static string TextOf(IReadableTextBuffer buffer) => buffer.GetText(0, buffer.Length);

    [Fact]
    public void ReadsTextLinesAndLocationsAskedOnFirstRead()
    {
        var buffer = Over("ab\r\ncd\nef");
        var location = buffer.GetLocation(8);
        buffer.SetText(0, 0, "\n");

        Assert.Equal(10, buffer.Length);
        Assert.Equal("cd", buffer.GetText(5, 2));
        Assert.Equal(5, buffer.GetLineStartFromPosition(6));
        Assert.Equal(8, buffer.GetPositionFromLine(3));
        Assert.Equal((3, 0), (location.Line, location.Column));
        Assert.False(buffer.IsReadOnly);
    }

    [Fact]
    public void EditsOneSpanAndABatchInListOrder()
    {
        var buffer = Over("hello world");
        int events = 0;
        buffer.TextChanged += (sender, e) => events++;

        buffer.SetText(0, 5, "HELLO");
        // Every location refers to "hello world", so both 11s mean its end, and the two insertions
        // land there in list order as "!?".
        buffer.SetText(new List<TextChange> { new TextChange(6, 5, "there"), new TextChange(11, 0, "!"), new TextChange(11, 0, "?") });

        Assert.Equal("HELLO there!?", TextOf(buffer));
        // One event for each SetText call, the three-change list included.
        Assert.Equal(2, events);
    }

    [Fact]
    public void RaisesOldRangesAndDirtyState()
    {
        var buffer = Over("abcd");
        TextChangedEventArgs changed = null;
        bool? dirty = null;
        buffer.TextChanged += (sender, e) => changed = e;
        buffer.DirtyStateChanged += (sender, e) => dirty = e.IsDirty;

        buffer.MarkDirty();
        Assert.True(dirty);
        Assert.True(buffer.IsDirty);
        // Against "abcd", the old ranges stay in the text before the batch, (0,1) and (2,2), with
        // no shift from the one-character growth of "XY".
        buffer.SetText(new List<TextChange> { new TextChange(0, 1, "XY"), new TextChange(2, 2, "") });
        Assert.Equal(new[] { (0, 1), (2, 2) }, changed.OldTextRanges.Select(range => (range.Offset, range.Length)));
    }

    [Fact]
    public void AttachesOneHostHandlerWhileThereAreSubscribers()
    {
        var buffer = Over("abc");
        int first = 0, second = 0;
        EventHandler<TextChangedEventArgs> onFirst = (sender, e) => first++, onSecond = (sender, e) => second++;
        buffer.TextChanged += onFirst;
        buffer.TextChanged += onSecond;
        buffer.SetText(0, 0, "x");
        buffer.TextChanged -= onFirst;
        buffer.TextChanged -= onSecond;
        // No handler is attached during this edit, so neither counter moves; only onFirst sees z,
        // so first counts x and z and second only x.
        buffer.SetText(0, 0, "y");
        buffer.TextChanged += onFirst;
        buffer.SetText(0, 0, "z");

        Assert.Equal((2, 1), (first, second));
    }

    [Fact]
    public void RangesAndPointsFollowEditsAndFrozenRangesStay()
    {
        var buffer = Over("0123456789");
        var range = buffer.CreateRange(2, 3);
        // The frozen range is read through a snapshot, so it stays at (2,3) while the live range
        // moves to (4,3).
        var frozen = buffer.FreezeRange(range);
        var point = buffer.CreateTrackingPoint(5);
        buffer.SetText(0, 0, "ab");

        Assert.Equal((4, 3), (range.Offset, range.Length));
        Assert.Equal((2, 3), (frozen.Offset, frozen.Length));
        Assert.Equal(7, point.GetCurrentPosition());
        var mapped = ((IMappingTextRange)frozen).GetRangeForBuffer(buffer);
        Assert.Equal((4, 3), (mapped.Offset, mapped.Length));
        // A range of a different buffer has no place here, and the expected answer is offset -1
        // with length 0.
        var unmapped = ((IMappingTextRange)range).GetRangeForBuffer(Over("other"));
        Assert.Equal((-1, 0), (unmapped.Offset, unmapped.Length));
        Assert.Throws<InvalidCastException>(() => buffer.FreezeRange(new Span(1, 2)));
    }

    [Fact]
    public void RecordsTheChangesThePredicateAccepts()
    {
        var buffer = Over("one\ntwo\n");
        bool track = true;
        var tracker = buffer.RecordChanges(() => track);
        var all = buffer.RecordChanges(null);
        // Replaces "two" with "2", deleting three characters, which leaves "one\n2\n"; both
        // trackers count this edit.
        buffer.SetText(4, 3, "2");
        track = false;
        // Only the tracker with no predicate counts this insert, because track is now false.
        buffer.SetText(0, 0, "x");

        Assert.Equal((1, 2), (tracker.ChangeStamp, all.ChangeStamp));
        Assert.True(tracker.HasChanged);
        Assert.True(tracker.ContainsRangeDeletions);
        // The counted change, made at 4, reads 5 because of the uncounted insert at 0.
        Assert.Equal((5, 1), tracker.GetChangeRanges().Select(range => (range.Offset, range.Length)).Single());
        Assert.Equal((5, 1), (tracker.GetChanges().Offset, tracker.GetChanges().Length));
        Assert.Equal((4, 8), (tracker.GetOffsetInOriginalReference(1, 0), tracker.GetOffsetInOriginalReference(2, 0)));
        Assert.True(tracker.IsChangedFromOriginalReference(1, 0));
        Assert.False(tracker.IsChangedFromOriginalReference(0, 1));
        tracker.Reset();
        Assert.False(tracker.HasChanged);
        tracker.Dispose();
        // A second Dispose must not throw.
        tracker.Dispose();
    }

    [Fact]
    public void FreezeGivesAReadOnlyViewOfTheTextThen()
    {
        var buffer = Over("ab\ncd");
        var frozen = buffer.Freeze();
        buffer.SetText(0, 0, "xx\n");
        // Made on the frozen view after an edit, these are read through that view, so the later
        // edit still leaves them at 3.
        var range = frozen.CreateRange(3, 2);
        var point = frozen.CreateTrackingPoint(3);
        buffer.SetText(0, 0, "y");

        Assert.Equal("ab\ncd", TextOf(frozen));
        Assert.Equal((1, 1), (frozen.GetLocation(4).Line, frozen.GetLocation(4).Column));
        Assert.Equal((3, 3), (frozen.GetPositionFromLine(1), frozen.GetLineStartFromPosition(4)));
        Assert.Equal((3, 3), (range.Offset, point.GetCurrentPosition()));
        Assert.Equal((1, 2), (frozen.FreezeRange(new Span(1, 2)).Offset, frozen.FreezeRange(new Span(1, 2)).Length));
        Assert.Same(frozen, frozen.Freeze());
    }

    [Fact]
    public void SuspendsChangesAndHandsStrategiesToALocalHost()
    {
        var buffer = Over("abc");
        int events = 0;
        buffer.TextChanged += (sender, e) => events++;

        // The edit under suspension raises its event when the suspension is disposed, making one
        // event.
        using (buffer.SuspendChanges(true))
            buffer.SetText(0, 0, "x");
        foreach (var strategy in new[] { TextBufferStrategy.Suspended, TextBufferStrategy.BatchText })
        {
            int before = events;
            buffer.PushNewStrategy(strategy);
            buffer.SetText(0, 0, "y");
            Assert.Equal(before, events);
            buffer.PopCurrentStrategy();
            Assert.Equal(before + 1, events);
        }
        // An undefined value is pushed without error, and the edit under it raises TextChanged at
        // once, the fourth event.
        buffer.PushNewStrategy((TextBufferStrategy)99);
        buffer.SetText(0, 0, "z");
        Assert.Equal(4, events);

        // This host implements IHostTextBuffer but not ILocalTextBufferStrategy, and pushing and
        // popping a strategy on it must not throw.
        var bare = new TextBuffer(DispatchProxy.Create<IHostTextBuffer, BareHost>());
        bare.PushNewStrategy(TextBufferStrategy.Suspended);
        bare.PopCurrentStrategy();
    }

    [Fact]
    public void DisposesTheHostOnlyWhenItOwnsIt()
    {
        var options = DispatchProxy.Create<IXamlEditorOptions, BareHost>();
        var host = new HostTextBuffer("abc", false, options);
        // With false the caller keeps the host, which therefore stays writable after shared is
        // disposed.
        var shared = new TextBuffer(host, false);
        Assert.Same(options, shared.EditorOptions);
        Assert.NotNull(shared.CurrentSnapshot);
        // A host whose CurrentSnapshot is a plain object is expected to give null here.
        Assert.Null(new TextBuffer(DispatchProxy.Create<IHostTextBuffer, BareHost>()).CurrentSnapshot);

        int events = 0;
        EventHandler<TextChangedEventArgs> onText = (sender, e) => events++;
        EventHandler<DirtyStateChangedEventArgs> onDirty = (sender, e) => events++;
        shared.TextChanged += onText;
        shared.DirtyStateChanged += onDirty;

        // After Dispose the buffer reads as empty, drops the options and passes on no host events,
        // and removing handlers afterwards must not throw.
        shared.Dispose();
        Assert.Equal(0, shared.Length);
        Assert.Null(shared.EditorOptions);
        host.SetText(0, 0, "x");
        shared.TextChanged -= onText;
        shared.DirtyStateChanged -= onDirty;
        Assert.Equal(0, events);
        // This buffer owns the host, so disposing it makes the host read-only, and the next edit
        // throws.
        new TextBuffer(host).Dispose();
        Assert.Throws<InvalidOperationException>(() => host.SetText(0, 0, "y"));
    }
}
