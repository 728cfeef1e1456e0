namespace ObneVia.Core.Documents;

/// <summary>Editing is switched off for this session; the message says why.</summary>
public sealed class EditingDisabledException(string reason) : Exception(reason);
