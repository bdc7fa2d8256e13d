namespace Helix.Core.Contracts.Services;

/// <summary>One formatted note of an issue conversation.</summary>
public sealed record ConversationMessage(long NoteId, string Text);

/// <summary>The conversation as it fits the prompt budget.</summary>
public sealed record ConversationContext(string History, bool HasOmissions, int OmittedCount);

public static class ConversationContextBuilder
{
    /// <summary>
    /// Joins the messages oldest first, one a line, keeping the most recent ones whose text fits in
    /// <paramref name="maxChars"/>; the older ones that do not fit are counted as omitted.
    /// </summary>
    public static ConversationContext Build(IReadOnlyList<ConversationMessage> messages, int maxChars)
    {
        int used = 0;
        int first = messages.Count;
        while (first > 0)
        {
            int length = messages[first - 1].Text.Length + (first == messages.Count ? 0 : 1);
            if (used + length > maxChars)
            {
                break;
            }

            used += length;
            first--;
        }

        string history = string.Join("\n", messages.Skip(first).Select(message => message.Text));
        return new ConversationContext(history, first > 0, first);
    }
}
