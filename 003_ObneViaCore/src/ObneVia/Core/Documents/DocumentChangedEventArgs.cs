namespace ObneVia.Core.Documents;

/// <summary>Raised by <see cref="DocumentSession.Changed"/> after the document changed.</summary>
public sealed class DocumentChangedEventArgs(DocumentChange change, IReadOnlyList<int>? pages) : EventArgs
{
    /// <summary>The kind of change.</summary>
    public DocumentChange Change { get; } = change;

    /// <summary>The pages the change touched, or null when it may have touched any page.</summary>
    public IReadOnlyList<int>? Pages { get; } = pages;
}
