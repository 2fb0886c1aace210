/*
 * Builds fold regions for an AvalonEdit document by pairing { and } characters, with no regard for
 * language, strings or comments, and passes them to a FoldingManager. UpdateFoldings is the entry
 * point; CreateNewFoldings walks every character once, keeping a stack of open-brace offsets.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace WebForge.Highlighting;

/// <summary>Hopfällning av block oavsett språk, via avgränsarna { och }.</summary>
public sealed class BraceFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        // The -1 tells FoldingManager.UpdateFoldings that there is no parse error offset.
        manager.UpdateFoldings(CreateNewFoldings(document), -1);
    }

    private static IEnumerable<NewFolding> CreateNewFoldings(ITextSource document)
    {
        var foldings = new List<NewFolding>();
        var startOffsets = new Stack<int>();

        var lastNewLineOffset = 0;
        const char openingBrace = '{';
        const char closingBrace = '}';

        for (var i = 0; i < document.TextLength; i++)
        {
            var c = document.GetCharAt(i);
            if (c == openingBrace)
            {
                startOffsets.Push(i);
            }
            else if (c == closingBrace && startOffsets.Count > 0)
            {
                var startOffset = startOffsets.Pop();
                // Fäll bara block som sträcker sig över mer än en rad
                if (startOffset < lastNewLineOffset)
                {
                    foldings.Add(new NewFolding(startOffset, i + 1));
                }
            }
            else if (c == '\n' || c == '\r')
            {
                // Example: for "{\n}", the \n at 1 sets this to 2, and the } at 2 pops 0; since 0
                // < 2, the folding is (0, 3). For "{ }" this stays 0, so no fold.
                lastNewLineOffset = i + 1;
            }
        }

        // Pairs are added in closing order, inner before outer, so they must be sorted by start
        // offset before FoldingManager takes them.
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }
}
