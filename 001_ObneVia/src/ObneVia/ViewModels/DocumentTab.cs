/*
 * Ties a DocumentSession to its view and to a list of page thumbnails that render only when
 * needed. The constructor subscribes to the session: page changes invalidate the affected
 * thumbnails, and a replaced document rebuilds the whole list. A PageThumbnail asks its tab for a
 * render the first time its Image is read. RequestThumbnail then queues the work on a background
 * RenderQueue, whose callback runs on the dispatcher and drops stale results.
 */
using System.Collections.ObjectModel;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using ObneVia.Views;

namespace ObneVia.ViewModels;

public sealed class DocumentTab : ObservableObject, IDisposable
{
    private readonly RenderQueue _thumbnailRenderer;
    /// <summary>
    /// This rising counter is passed as Order, so among requests with equal priority the earliest
    /// one is rendered first.
    /// </summary>
    private long _order;

    public DocumentTab(DocumentSession session, ToolSettings settings)
    {
        Session = session;
        View = new DocumentView(session, settings);
        _thumbnailRenderer = new RenderQueue(System.Windows.Application.Current.Dispatcher);
        session.Changed += OnChanged;
        session.DocumentReplaced += (_, _) => RebuildThumbnails();
        RebuildThumbnails();
    }

    public DocumentSession Session { get; }
    public DocumentView View { get; }
    public ObservableCollection<PageThumbnail> Thumbnails { get; } = [];
    public string Title => Session.DisplayName;
    public string ToolTip => Session.FilePath ?? "Not saved yet";
    public bool IsDirty => Session.IsDirty;

    public void RebuildThumbnails()
    {
        // Pending renders are dropped first so that queued requests for the old page list are not
        // processed.
        _thumbnailRenderer.Clear();
        Thumbnails.Clear();
        var document = Session.Document;
        for (var i = 0; i < document.PageCount; i++) Thumbnails.Add(new PageThumbnail(this, i, document.GetPageSize(i)));
        RaiseAll();
    }

    private void OnChanged(object? sender, DocumentChangedEventArgs e)
    {
        RaiseAll();
        // A null page list means every page changed, so all thumbnails are invalidated; indexes
        // outside the current list are skipped.
        if (e.Change is DocumentChange.Page)
            foreach (var page in e.Pages ?? Enumerable.Range(0, Thumbnails.Count))
                if (page >= 0 && page < Thumbnails.Count) Thumbnails[page].Invalidate();
    }

    public override string ToString() => Title;

    public void RaiseAll()
    {
        Raise(nameof(Title));
        Raise(nameof(IsDirty));
        Raise(nameof(ToolTip));
    }

    internal void RequestThumbnail(PageThumbnail thumbnail)
    {
        var document = Session.Document;
        var index = thumbnail.Index;
        // The version and the document are captured now, so the completion can reject a bitmap if
        // the thumbnail was invalidated or the document was replaced in the meantime.
        var version = thumbnail.Version;
        _thumbnailRenderer.Enqueue(new RenderRequest("thumb:" + index, index, ++_order,
            () => document.RenderThumbnail(index, 240, RenderFlags.Thumbnail),
            bitmap =>
            {
                if (bitmap is not null && thumbnail.Version == version && document == Session.Document)
                    thumbnail.SetImage(bitmap);
            }));
    }

    public void Dispose()
    {
        _thumbnailRenderer.Dispose();
        View.Dispose();
        Session.Dispose();
    }
}

public sealed class PageThumbnail : ObservableObject
{
    private readonly DocumentTab _tab;
    private System.Windows.Media.Imaging.BitmapSource? _image;
    private bool _requested;

    public PageThumbnail(DocumentTab tab, int index, System.Windows.Size pointSize)
    {
        _tab = tab;
        Index = index;
        // This is the height-to-width ratio, with the width floored at 1. For example, a 612×792
        // page gives about 1.294, a panel height of about 170.8 and a grid height of about 220.
        var proportion = pointSize.Height / Math.Max(pointSize.Width, 1);
        PanelHeight = Math.Clamp(132 * proportion, 40, 240);
        GridHeight = Math.Clamp(170 * proportion, 50, 300);
    }

    public int Index { get; }
    public string Label => (Index + 1).ToString();
    public override string ToString() => $"Page {Index + 1}";
    public double PanelHeight { get; }
    public double GridHeight { get; }
    public int Version { get; private set; }
    /// <summary>
    /// The first read, or the first read after Invalidate, queues one render. Until it completes,
    /// the previous image or null is returned.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? Image { get { if (!_requested) { _requested = true; _tab.RequestThumbnail(this); } return _image; } }

    public void SetImage(System.Windows.Media.Imaging.BitmapSource image)
    {
        _image = image;
        Raise(nameof(Image));
    }

    public void Invalidate()
    {
        Version++;
        _requested = false;
        Raise(nameof(Image));
    }
}
