namespace ObneVia.Views;

/// <summary>What a click or drag on a page does. The ribbon tags name them as "Tool:&lt;name&gt;".</summary>
public enum ViewerTool
{
    /// <summary>
    /// The ribbon tags use these member names, so renaming a member changes the tag it must match.
    /// </summary>
    Select,
    Hand,
    Highlight,
    Underline,
    StrikeOut,
    Squiggly,
    Note,
    TextBox,
    Ink,
    Eraser,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Stamp,
    PlaceImage,
    PlaceSignature,
    CheckMark,
    CrossMark,
    DotMark,
    DateText,
    EditContent,
    AddText,
    AddImage,
    Whiteout,
    Link,
    Redact,
    Crop,
    Measure,
    FormField,
    SignatureBox,
}

/// <summary>How the pages are laid out in the viewer. The ribbon tags name them as "Layout:&lt;name&gt;".</summary>
public enum PageLayout
{
    /// <summary>
    /// The ribbon tags use these member names as well.
    /// </summary>
    Continuous,
    SinglePage,
    TwoPage,
}

/// <summary>How the zoom follows the window: a fixed factor, or fitted to its width or to a whole page.</summary>
public enum ZoomMode
{
    /// <summary>
    /// Keeps the last factor set, whatever the window size.
    /// </summary>
    Custom,
    FitWidth,
    FitPage,
}
