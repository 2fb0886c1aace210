// Part of a plain stand-in for the editor control package (ICSharpCode.AvalonEdit), which no registry here serves.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A span of text in a document.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A segment whose bounds can be set.</summary>
public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }

    public int EndOffset
    {
        get => StartOffset + Length;
        set => Length = value - StartOffset;
    }

    int ISegment.Offset => StartOffset;
}

/// <summary>Read access to a text.</summary>
public interface ITextSource
{
    int TextLength { get; }
    char GetCharAt(int offset);
}

/// <summary>A position as 1-based line and column.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>One line of a document; Length leaves out the line break, DelimiterLength is 0, 1 or 2.</summary>
public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int DelimiterLength { get; }
    public int EndOffset => Offset + Length;
}

/// <summary>One change: RemovalLength characters at Offset were replaced by InsertedText.</summary>
public sealed class DocumentChangeEventArgs : EventArgs
{
    public DocumentChangeEventArgs(int offset, int removalLength, string insertedText)
    {
        Offset = offset;
        RemovalLength = removalLength;
        InsertedText = insertedText;
    }

    public int Offset { get; }
    public int RemovalLength { get; }
    public string InsertedText { get; }
    public int InsertionLength => InsertedText.Length;
}

/// <summary>The text buffer. Lines end at "\r\n", "\n" or "\r".</summary>
public sealed class TextDocument : ITextSource
{
    private string _text;
    private List<int>? _lineStarts;

    public TextDocument() : this("")
    {
    }

    public TextDocument(string text)
    {
        _text = text ?? "";
    }

    /// <summary>Raised for every change with its position, before TextChanged.</summary>
    public event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>Raised after every change of the text.</summary>
    public event EventHandler? TextChanged;

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? "");
    }

    public int TextLength => _text.Length;

    public int LineCount => LineStarts.Count;

    private List<int> LineStarts => _lineStarts ??= FindLineStarts(_text);

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset utanför texten.");
        return _text[offset];
    }

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Replace(int offset, int length, string text)
    {
        CheckRange(offset, length);
        text ??= "";
        if (length == 0 && text.Length == 0)
            return;
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;
        Changed?.Invoke(this, new DocumentChangeEventArgs(offset, length, text));
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts;
        if (number < 1 || number > starts.Count)
            throw new ArgumentOutOfRangeException(nameof(number), number, "Raden finns inte.");
        var offset = starts[number - 1];
        var end = number < starts.Count ? starts[number] : _text.Length;
        var delimiter = number == starts.Count ? 0
            : end - offset >= 2 && _text[end - 2] == '\r' && _text[end - 1] == '\n' ? 2 : 1;
        return new DocumentLine(number, offset, end - offset - delimiter, delimiter);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset utanför texten.");
        var index = LineStarts.BinarySearch(offset);
        // A miss gives the complement of the next larger start, which is this line's number.
        return GetLineByNumber(index >= 0 ? index + 1 : ~index);
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    /// <summary>Line and column are clamped to the document.</summary>
    public int GetOffset(int line, int column)
    {
        var documentLine = GetLineByNumber(Math.Clamp(line, 1, LineCount));
        return documentLine.Offset + Math.Clamp(column, 1, documentLine.Length + 1) - 1;
    }

    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"{offset}+{length} ligger utanför texten ({_text.Length}).");
    }

    private static List<int> FindLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;
            if (c is '\r' or '\n')
                starts.Add(i + 1);
        }
        return starts;
    }
}

/// <summary>Text helpers the editor callers use.</summary>
public static class TextUtilities
{
    /// <summary>The line break that ends the line (or the one before it); "\r\n" when there is none.</summary>
    public static string GetNewLineFromDocument(TextDocument document, int lineNumber)
    {
        var line = document.GetLineByNumber(lineNumber);
        if (line.DelimiterLength == 0 && lineNumber > 1)
            line = document.GetLineByNumber(lineNumber - 1);
        return line.DelimiterLength == 0 ? "\r\n" : document.GetText(line.EndOffset, line.DelimiterLength);
    }

    /// <summary>The spaces and tabs at the start of the line.</summary>
    public static ISegment GetLeadingWhitespace(TextDocument document, DocumentLine documentLine)
    {
        var end = documentLine.Offset;
        while (end < documentLine.EndOffset && document.GetCharAt(end) is ' ' or '\t')
            end++;
        return new TextSegment { StartOffset = documentLine.Offset, EndOffset = end };
    }
}
