using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Implements the structured operations backing the per-MR review MCP server: capturing the
/// outcome of <c>submit_review</c> and flagging code and notes as pending GitLab draft notes.
/// </summary>
/// <remarks>
/// <para>
/// The context is set with <see cref="SetRunContextAsync"/> before any other operation is used.
/// </para>
/// <para>
/// <c>submit_review</c> records the verdict in IReviewVerdictStore, keyed by run identifier.
/// The GitLab operations are backed by IGitService.
/// </para>
/// </remarks>
internal sealed class ReviewMcpService : IReviewMcpService
{
    /// <summary>
    /// Holds verdicts recorded by SubmitReviewAsync under the current run identifier.
    /// </summary>
    IReviewVerdictStore verdictStore;
    IGitService gitService;
    /// <summary>
    /// Serializes the check-then-create of the general note so two concurrent adds cannot both
    /// create one.
    /// </summary>
    readonly SemaphoreSlim _generalNoteGate = new(1, 1);
    /// <summary>
    /// Lets one caller build the diff line map while concurrent callers wait and then reuse it.
    /// </summary>
    readonly SemaphoreSlim _diffMapGate = new(1, 1);

    string? _runId;
    long _projectId;
    long _mergeRequestIid;
    MergeRequestDiffRefs? _diffRefs;
    /// <summary>
    /// Maps each new-side path to the new-side line numbers its hunks cover. It stays null until
    /// the first lookup after each SetRunContextAsync.
    /// </summary>
    IReadOnlyDictionary<string, HashSet<int>>? _diffLineMap;

    /// <summary>
    /// Id of the general note created under the current context. It stays null until
    /// AddGeneralNoteAsync succeeds.
    /// </summary>
    long? _generalNoteId;

    public ReviewMcpService(IReviewVerdictStore verdictStore, IGitService gitService)
    {
        this.verdictStore = verdictStore;
        this.gitService = gitService;
    }

    /// <summary>Sets the review context: which run, project, MR, and diff refs the operations refer to.</summary>
    /// <param name="runId">The identifier of the review run the session belongs to.</param>
    /// <param name="projectId">Identifier of the GitLab project under review.</param>
    /// <param name="mergeRequestIid">Project-scoped identifier of the merge request under review.</param>
    /// <param name="diffRefs">The resolved diff refs, used to position draft notes; <see langword="null"/> when the MR has no diff yet.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the context is set.</returns>
    public Task SetRunContextAsync(
        string runId,
        long projectId,
        long mergeRequestIid,
        MergeRequestDiffRefs diffRefs,
        CancellationToken cancellationToken = default)
    {
        // Cancellation and validation both run before any field is assigned, so a rejected call
        // leaves the previous context intact.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException("Run identifier must not be empty.", nameof(runId));
        }

        _runId = runId;
        _projectId = projectId;
        _mergeRequestIid = mergeRequestIid;
        _diffRefs = diffRefs;
        // Clears per-MR state so a new context never reuses the previous merge request's line map
        // or general note.
        _diffLineMap = null;
        _generalNoteId = null;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a pending GitLab draft note flagging a line range in the merge request diff. Falls
    /// back to an unanchored draft note when the line range lies outside the diff.
    /// </summary>
    /// <param name="filePath">The changed file's path.</param>
    /// <param name="startLine">The first flagged line on the new side of the diff, one-based.</param>
    /// <param name="endLine">The last flagged line on the new side of the diff, one-based, inclusive; at or below <paramref name="startLine"/> when flagging a single line; clamped to <paramref name="startLine"/> when below it.</param>
    /// <param name="note">The note text.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A confirmation describing the flag action taken.</returns>
    public async Task<string> FlagCodeAsync(
        string filePath,
        int startLine,
        int endLine,
        string note,
        CancellationToken cancellationToken = default)
    {
        EnsureContext();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path must not be empty.", nameof(filePath));
        }

        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("Note must not be empty.", nameof(note));
        }

        if (startLine <= 0)
        {
            throw new ArgumentException("Start line must be a positive line number.", nameof(startLine));
        }

        // An end below the start collapses to a single line. For example, (10, 3) gives "10" and
        // (10, 12) gives "10-12".
        int normalizedEnd = endLine < startLine ? startLine : endLine;
        string lineLabel = normalizedEnd == startLine
            ? startLine.ToString(CultureInfo.InvariantCulture)
            : $"{startLine}-{normalizedEnd}";

        // Only the start line is tested against the diff map.
        if (await IsLineInDiffAsync(filePath, startLine, cancellationToken))
        {
            // A null position (no diff refs) skips the anchored attempt and goes to the unanchored
            // note.
            MergeRequestDraftNotePosition? position = BuildPosition(filePath, startLine, normalizedEnd);
            if (position is not null)
            {
                // An HttpRequestException from the anchored create falls through to the unanchored
                // create below; other exceptions propagate.
                try
                {
                    long draftNoteId = await gitService.CreateMergeRequestDraftNoteAsync(
                        _projectId,
                        _mergeRequestIid,
                        note,
                        position,
                        cancellationToken);

                    return $"Flagged {filePath}:{lineLabel} as draft note {draftNoteId}.";
                }
                catch (HttpRequestException)
                {

                }
            }
        }

        string noteWithLocation = $"`{filePath}` line {lineLabel}: {note}";
        // This create has no catch, so its failures reach the caller.
        long unanchoredId = await gitService.CreateMergeRequestDraftNoteAsync(
            _projectId,
            _mergeRequestIid,
            noteWithLocation,
            null,
            cancellationToken);

        return $"Flagged {filePath}:{lineLabel} as draft note {unanchoredId} (line is outside the merge request diff; recorded as an unanchored draft note).";
    }

    /// <summary>Adds the review's single general note.</summary>
    /// <param name="note">The note text.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A confirmation describing the general note.</returns>
    public async Task<string> AddGeneralNoteAsync(
        string note,
        CancellationToken cancellationToken = default)
    {
        EnsureContext();

        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("Note must not be empty.", nameof(note));
        }

        await _generalNoteGate.WaitAsync(cancellationToken);
        try
        {
            // The check happens under the gate, so it sees any note a concurrent add just created.
            if (_generalNoteId is not null)
            {
                throw new InvalidOperationException(
                    "A general review note already exists. Only one general note is allowed; use amend_general_note to revise it.");
            }

            long id = await gitService.CreateMergeRequestDraftNoteAsync(
                _projectId,
                _mergeRequestIid,
                note,
                null,
                cancellationToken);

            // Set only after the create succeeds, so a failed create leaves a later add allowed.
            _generalNoteId = id;

            return $"Added the general review note as draft note {id}.";
        }
        finally
        {
            _generalNoteGate.Release();
        }
    }

    /// <summary>Rewrites the text of the review's single general note.</summary>
    /// <param name="note">The replacement note text.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A confirmation describing the amendment.</returns>
    public async Task<string> AmendGeneralNoteAsync(
        string note,
        CancellationToken cancellationToken = default)
    {
        EnsureContext();

        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("Note must not be empty.", nameof(note));
        }

        await _generalNoteGate.WaitAsync(cancellationToken);
        try
        {
            // The id is known only for a note added since the last SetRunContextAsync.
            if (_generalNoteId is not { } id)
            {
                throw new InvalidOperationException("No general review note exists yet. Use add_general_note to create one.");
            }

            await gitService.UpdateMergeRequestDraftNoteAsync(
                _projectId,
                _mergeRequestIid,
                id,
                note,
                cancellationToken);

            return $"Updated the general review note (draft note {id}).";
        }
        finally
        {
            _generalNoteGate.Release();
        }
    }

    /// <summary>Lists the review's pending draft notes — what <c>publish_review</c> would submit.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A summary of the pending draft notes; a message stating there are none when empty.</returns>
    public async Task<string> ListPendingReviewAsync(CancellationToken cancellationToken = default)
    {
        EnsureContext();

        IReadOnlyList<MergeRequestDraftNote> notes = await gitService.GetMergeRequestDraftNotesAsync(
            _projectId,
            _mergeRequestIid,
            cancellationToken);

        if (notes.Count == 0)
        {
            return "No pending review notes.";
        }

        StringBuilder builder = new();
        builder.Append(notes.Count).AppendLine(" pending review note(s):");

        foreach (MergeRequestDraftNote note in notes)
        {
            // Diff notes show the new-side line, then the old-side line, then "?" when neither is
            // set. Notes without a file path are listed as general.
            string location = note.FilePath is null
                ? "general"
                : $"{note.FilePath}:{(note.NewLine ?? note.OldLine)?.ToString(CultureInfo.InvariantCulture) ?? "?"}";
            // Only the note added under the current context is marked as the general summary.
            string kind = _generalNoteId == note.Id ? " (general summary)" : string.Empty;

            // Produces entries like "- [17] src/a.cs:42: text", with the text cut to 200
            // characters.
            builder
                .Append("- [").Append(note.Id).Append("] ")
                .Append(location).Append(kind).Append(": ")
                .AppendLine(Truncate(note.Note, 200));
        }

        return builder.ToString();
    }

    /// <summary>Records the session's final review verdict. The run consumes it via the verdict store.</summary>
    /// <param name="verdict">The final verdict.</param>
    /// <param name="summary">The summary the agent supplied.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the verdict is recorded.</returns>
    public Task SubmitReviewAsync(
        ReviewVerdict verdict,
        string summary,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the run identifier is required here, unlike the GitLab operations, which also need
        // a project.
        string runId = _runId ?? throw new InvalidOperationException("Run context is not configured.");
        verdictStore.Record(runId, verdict, summary);

        return Task.CompletedTask;
    }

    // --- review-side helpers (backed by IGitService). ---

    MergeRequestDraftNotePosition? BuildPosition(string filePath, int startLine, int endLine)
    {
        MergeRequestDiffRefs? diffRefs = _diffRefs;
        // Without diff refs no position can be built, and the caller falls back to an unanchored
        // note.
        if (diffRefs is null)
        {
            return null;
        }

        if (endLine == startLine)
        {
            return new MergeRequestDraftNotePosition(
                diffRefs.BaseSha,
                diffRefs.HeadSha,
                diffRefs.StartSha,
                filePath,
                filePath,
                startLine,
                null,
                null);
        }

        // Both endpoints use a line code of the form "<lowercase SHA-1 hex of the
        // path>_<line>_<line>" on the "new" side. The position's own line is the range's end.
        string fileHash = Sha1Hex(filePath);
        MergeRequestDraftNoteLineRange lineRange = new(
            new MergeRequestDraftNoteLineRangeEndpoint($"{fileHash}_{startLine}_{startLine}", "new", null, startLine),
            new MergeRequestDraftNoteLineRangeEndpoint($"{fileHash}_{endLine}_{endLine}", "new", null, endLine));

        return new MergeRequestDraftNotePosition(
            diffRefs.BaseSha,
            diffRefs.HeadSha,
            diffRefs.StartSha,
            filePath,
            filePath,
            endLine,
            null,
            lineRange);
    }

    async Task<bool> IsLineInDiffAsync(string filePath, int line, CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, HashSet<int>> lineMap = await GetDiffLineMapAsync(cancellationToken);
        // A path absent from the map yields false, as does a line outside its hunks.
        return lineMap.TryGetValue(filePath, out HashSet<int>? lines) && lines.Contains(line);
    }

    async Task<IReadOnlyDictionary<string, HashSet<int>>> GetDiffLineMapAsync(CancellationToken cancellationToken)
    {
        // Lock-free fast path. The map is published only once complete, so a non-null value is
        // always finished.
        IReadOnlyDictionary<string, HashSet<int>>? cached = _diffLineMap;
        if (cached is not null)
        {
            return cached;
        }

        await _diffMapGate.WaitAsync(cancellationToken);
        try
        {
            // Re-checked under the gate because another caller may have built the map while this
            // one waited.
            IReadOnlyDictionary<string, HashSet<int>>? existing = _diffLineMap;
            if (existing is not null)
            {
                return existing;
            }

            IReadOnlyList<MergeRequestFileDiff> diffs = await gitService.GetMergeRequestDiffsAsync(
                _projectId,
                _mergeRequestIid,
                cancellationToken);

            Dictionary<string, HashSet<int>> map = new(StringComparer.Ordinal);
            foreach (MergeRequestFileDiff fileDiff in diffs)
            {
                // Entries without a new path are skipped because they cannot take new-side notes.
                if (string.IsNullOrEmpty(fileDiff.NewPath))
                {
                    continue;
                }

                // Repeated entries for the same path merge into one line set.
                if (!map.TryGetValue(fileDiff.NewPath, out HashSet<int>? lines))
                {
                    lines = [];
                    map[fileDiff.NewPath] = lines;
                }

                CollectNewSideLines(fileDiff.Diff, lines);
            }

            // If fetching throws, the field stays null and the next lookup retries.
            _diffLineMap = map;

            return map;
        }
        finally
        {
            _diffMapGate.Release();
        }
    }

    /// <summary>
    /// Collects the new-side line numbers a unified diff's hunks cover. A change is anchorable by
    /// a diff note when its line is in this set; a line outside every hunk is not.
    /// </summary>
    static void CollectNewSideLines(string? diff, HashSet<int> lines)
    {
        if (string.IsNullOrEmpty(diff))
        {
            return;
        }

        // Lines before the first hunk header, such as file headers, are ignored because inHunk
        // starts false.
        int newLine = 0;
        bool inHunk = false;
        foreach (string raw in diff.Split('\n'))
        {
            // Strips the carriage return so CRLF diffs parse like LF diffs.
            string line = raw.EndsWith('\r') ? raw[..^1] : raw;
            if (line.StartsWith("@@", StringComparison.Ordinal))
            {
                newLine = ParseHunkNewStart(line);
                // A new-side start of 0 or an unparseable header disables the hunk. For example,
                // "@@ -1,3 +0,0 @@" records nothing.
                inHunk = newLine > 0;
                continue;
            }

            // Empty segments are skipped without advancing, including the one after a trailing
            // newline.
            if (!inHunk || line.Length == 0)
            {
                continue;
            }

            // Example: "@@ -5,3 +5,4 @@" followed by " a", "-b", "+c", "+d", " e" records {5, 6,
            // 7, 8}.
            switch (line[0])
            {
                // Removed lines and "\ No newline at end of file" markers have no new-side line,
                // so the counter does not advance.
                case '-':
                case '\\':
                    break;
                case '+':
                    lines.Add(newLine);
                    newLine++;
                    break;
                case ' ':
                    lines.Add(newLine);
                    newLine++;
                    break;
                // Any other leading character ends the hunk until the next header.
                default:
                    inHunk = false;
                    break;
            }
        }
    }

    static int ParseHunkNewStart(string hunkHeader)
    {
        // Takes the first '+' in the header, so "@@ -12,5 +40,7 @@ M()" yields 40.
        int plus = hunkHeader.IndexOf('+', StringComparison.Ordinal);
        if (plus < 0)
        {
            return 0;
        }

        int start = plus + 1;
        int end = start;
        while (end < hunkHeader.Length && char.IsAsciiDigit(hunkHeader[end]))
        {
            end++;
        }

        // Returns 0 when no digits follow the '+' or when the digits overflow int.
        return end > start && int.TryParse(
            hunkHeader.AsSpan(start, end - start),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int value)
            ? value
            : 0;
    }

    void EnsureContext()
    {
        // A project id of zero is the default before SetRunContextAsync, so it counts as unset.
        if (_runId is null || _projectId == 0)
        {
            throw new InvalidOperationException("Run context is not configured.");
        }
    }

    static string Sha1Hex(string value)
    {
        return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(value)));
    }

    static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
