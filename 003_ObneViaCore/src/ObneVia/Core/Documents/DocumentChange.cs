namespace ObneVia.Core.Documents;

/// <summary>
/// What kind of change a <see cref="DocumentSession"/> reports, so each listener refreshes only
/// what the change can affect. Edits pass the first five; the session itself raises the rest.
/// </summary>
public enum DocumentChange
{
    /// <summary>No particular kind, such as a change over the whole document (flattening, stamps,
    /// a rewrite of the file): listeners refresh everything that shows the document.</summary>
    None,

    /// <summary>Page objects (text, images) or the document's attachments changed.</summary>
    Content,

    /// <summary>Comments, drawings, stamps or other annotations were added, changed or removed.</summary>
    Annotations,

    /// <summary>Pages were added, removed, moved, rotated or resized.</summary>
    Page,

    /// <summary>What the pages show changed, such as recognized text, form field values or applied
    /// redactions (which also remove the comments they cover).</summary>
    PageContent,

    /// <summary>The document was saved; its content did not change.</summary>
    Save,

    /// <summary>The document became a newly signed file.</summary>
    Signing,

    /// <summary>An undo or redo put back an earlier or later version of the document.</summary>
    History,
}
