using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace WebForge.Views;

/// <summary>
/// A completion item that can insert more than its own text, put the caret back inside what it
/// wrote (between the quotes of href="", before the semicolon of "color: ;") and run a follow-up
/// once the completion window has closed.
/// </summary>
public sealed class SmartCompletion : ICompletionData
{
    private readonly string _insert;
    private readonly int _caretBack;
    private readonly Action? _onAccept;

    public SmartCompletion(string text, string description, string? insert = null, int caretBack = 0,
        double priority = 0, Action? onAccept = null)
    {
        Text = text;
        Description = description;
        Priority = priority;
        _insert = insert ?? text;
        _caretBack = caretBack;
        _onAccept = onAccept;
    }

    public string Text { get; }
    public object Content => Text;
    public object Description { get; }
    public double Priority { get; }

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        textArea.Document.Replace(completionSegment.Offset, completionSegment.Length, _insert);
        textArea.Caret.Offset = completionSegment.Offset + _insert.Length - _caretBack;
        // Queued so it runs after the window that called Complete has closed; it may open the next one.
        if (_onAccept != null)
            Dispatcher.CurrentDispatcher.BeginInvoke(_onAccept, DispatcherPriority.Background);
    }
}
