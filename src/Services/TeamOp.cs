using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>One note sync operation.</summary>
public sealed class TeamOp
{
    /// <summary>
    /// Timestamp of the operation, in Unix milliseconds (UTC).
    /// </summary>
    public long Ts { get; set; }
    public string ClientId { get; set; } = "";
    /// <summary>Operation kind, e.g. "upsert".</summary>
    public string Op { get; set; } = "upsert";
    /// <summary>
    /// Holds the note for the default "upsert"; NoteId alone identifies the target.
    /// </summary>
    public NoteModel? Note { get; set; }
    public string NoteId { get; set; } = "";
}
