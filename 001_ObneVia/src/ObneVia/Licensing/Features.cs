using ObneVia.Views;

namespace ObneVia.Licensing;

/// <summary>
/// Which parts of the UI are locked in the free tier. Free tier: view and print, no changes and no
/// OCR — the real Reader offering. Anything not listed is Pro.
/// </summary>
public static class Features
{
    /// <summary>Commands permitted in the free tier.</summary>
    private static readonly HashSet<string> FreeCommands = new(StringComparer.Ordinal)
    {
        "Open", "Save", "SaveAs", "Print", "Close", "Exit",
        "Properties", "Settings", "About", "Licence", "NextTab", "PreviousTab",
        "Undo", "Redo",
        "ZoomIn", "ZoomOut", "FitWidth", "FitPage", "ActualSize",
        "PreviousPage", "NextPage", "Find", "SearchNext", "SearchPrevious", "TogglePanel",
        // Selection and panels are view functions too — free users keep the free toolset.
        "CopySelection", "ReadSelection", "HighlightFields",
        "ShowComments", "ShowBookmarks", "ShowSignatures", "ShowAttachments",
        // Reading an embedded file out is viewing; the Pro line on it is authoring/signing.
        "AttachmentSave", "AttachmentOpen",
    };

    /// <summary>Activity-bar tools permitted in the free tier.</summary>
    private static readonly HashSet<ViewerTool> FreeTools = new()
    {
        ViewerTool.Select, ViewerTool.Hand, ViewerTool.Measure,
    };

    /// <summary>
    /// The match is exact and case-sensitive against the command name. A command that isn't listed
    /// here is Pro, so a new free command has to be added to this set as well as to the command
    /// table.
    /// </summary>
    public static bool IsFree(string command) => FreeCommands.Contains(command);

    /// <summary>
    /// Only Select, Hand and Measure are free. Every other activity-bar tool is Pro by default,
    /// just as unlisted commands are.
    /// </summary>
    public static bool IsFree(ViewerTool tool) => FreeTools.Contains(tool);

    /// <summary>The Pro highlights shown on the purchase screen, as glyph / title / detail.</summary>
    public static readonly (string glyph, string title, string detail)[] ProHighlights =
    [
        ("\uE932", "Edit text and images", "Change words in place, move, add or remove images, whiteout"),
        ("\uE7E6", "Comment and mark up", "Highlight, notes, drawings, shapes and stamps"),
        ("\uE8C8", "Create, combine and organize", "Merge files, insert, delete, rotate, split and crop pages"),
        ("\uEE56", "Fill, sign and build forms", "Fill in forms, add signatures and create form fields"),
        ("\uE72E", "Protect and redact", "Passwords, permissions, redaction and certificate signatures"),
        ("\uEE6F", "Convert and optimize", "OCR, export to Word and images, compress and compare"),
    ];
}
