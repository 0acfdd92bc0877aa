using Fendania.Core.Text;

namespace Fendania.Core.Tests.Text;

public sealed class LiveTextWriterTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReplacesItsOwnSegmentAtTheCaret(bool writesSelectedText)
    {
        var field = new FakeField("Hello !", new TextRange(6, 0));
        var writer = new LiveTextWriter(field, writesSelectedText, field.Text, field.Sel);

        Assert.True(writer.ReplaceUtterance("there"));
        Assert.True(writer.ReplaceUtterance("there friend"));

        Assert.Equal("Hello there friend!", field.Text);
        Assert.Equal(new TextRange(18, 0), field.Sel);
        Assert.Equal("there friend", writer.InsertedText);
        Assert.False(writer.AnchorMoved);
    }

    [Fact]
    public void BeforeTheFirstWrite_FollowsTheMovedCaret()
    {
        var field = new FakeField("ab", new TextRange(2, 0));
        var writer = new LiveTextWriter(field, false, field.Text, field.Sel);
        field.Text = "abc";
        field.Sel = new TextRange(0, 0);

        Assert.True(writer.ReplaceUtterance("X"));
        Assert.Equal("Xabc", field.Text);
        Assert.True(writer.AnchorMoved);
    }

    [Theory]
    [InlineData("focus", "focus_changed")]
    [InlineData("rewrite", "write_unverified")]
    [InlineData("content", "write_rejected")]
    public void Detaches_WhenFocusOrContentMovesUnderIt(string change, string reason)
    {
        var field = new FakeField("Hello !", new TextRange(6, 0));
        var writer = new LiveTextWriter(field, false, field.Text, field.Sel);
        Assert.True(writer.ReplaceUtterance("there"));
        switch (change)
        {
            case "focus": field.Focused = false; break;
            case "rewrite": field.Rewrites = true; break;
            default: field.Text = "Hi"; break;
        }

        Assert.False(writer.ReplaceUtterance("there friend"));
        field.Focused = true;
        field.Rewrites = false;
        Assert.False(writer.ReplaceUtterance("again"));
        Assert.Equal(reason, writer.FailureReason);
    }

    private sealed class FakeField(string text, TextRange selection) : ILiveTextField
    {
        public string Text { get; set; } = text;
        public TextRange Sel { get; set; } = selection;
        public bool Focused { get; set; } = true;
        public bool Rewrites { get; set; }

        public bool FocusMatches() => Focused;
        public bool IsEditable() => true;
        public string? Value() => Text;
        public int? CharacterCount() => Text.Length;
        public string? StringInRange(TextRange range) => LiveTextWriter.SubstringSafe(Text, range);
        public TextRange? Selection() => Sel;

        public bool SetSelection(TextRange range)
        {
            if (range.End > Text.Length) return false;
            Sel = range;
            return true;
        }

        public bool SetSelectedText(string value)
        {
            var location = Sel.Location;
            var ok = SetValue(LiveTextWriter.Replacing(Text, Sel, value)!);
            Sel = new TextRange(location + value.Length, 0);
            return ok;
        }

        public bool SetValue(string value)
        {
            Text = Rewrites ? value + " " : value;
            return true;
        }
    }
}
