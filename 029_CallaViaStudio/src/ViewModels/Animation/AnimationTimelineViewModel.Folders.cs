namespace CallaVia.Studio.ViewModels.Animation;

public sealed partial class AnimationTimelineViewModel
{
    /// <summary>Raised for a folder row whose new name the view is to ask for; the view commits it
    /// through <see cref="RenameFolder(string, string)"/>.</summary>
    public event EventHandler<AnimationTimelineRow>? FolderRenameRequested;

    public void RenameFolder(AnimationTimelineRow row)
    {
        if (row.IsFolderRow && row.FolderId is not null) FolderRenameRequested?.Invoke(this, row);
    }

    /// <summary>The toolbar's auto-key toggle binds this name.</summary>
    public bool IsAutoKeyEnabled { get => AutoKeyEnabled; set => AutoKeyEnabled = value; }
}
