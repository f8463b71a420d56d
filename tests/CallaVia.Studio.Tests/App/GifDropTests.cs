/*
 * Drives the program's main window headlessly with simulated drag-and-drop of temporary media
 * files, then checks which scene elements the drop produces. Each test writes files under the temp
 * folder and resolves them as storage items. It wraps them in a DataTransfer, sends DragEnter then
 * Drop at the window centre, and pumps the UI until the expected elements appear in the current
 * scene. ProgramWindow.RunAsync supplies the window and its view model. The finally blocks delete
 * the temporary files whether or not the assertions pass.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Recording.MediaSources;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class GifDropTests
{
    // A 4x4 GIF of two frames, red then blue, looping.
    private const string TwoFrameGif = "R0lGODlhBAAEAPAAAP8AAAAAACH5BAAKAAAAIf8LTkVUU0NBUEUyLjADAQAAACwAAAAABAAEAAACBISPCQUAIfkEAAoAAAAsAAAAAAQABACAAAD/AAAAAgSEjwkFADs=";

    [AvaloniaFact]
    public Task AnAnimatedGifDroppedOnTheWindowBecomesAPlayingImage() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // A GUID in the file name keeps repeated runs from colliding on the same temp file.
        var path = Path.Combine(Path.GetTempPath(), $"drop-{Guid.NewGuid():N}.gif");
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(TwoFrameGif));
        try
        {
            // DataTransferItem.CreateFile takes a storage item, not a path, so the file is
            // resolved through the window's storage provider; the null-forgiving operator assumes
            // the just-written file resolves.
            var file = await window.StorageProvider.TryGetFileFromPathAsync(path);
            using var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file!));
            var point = new Point(window.Bounds.Width / 2, window.Bounds.Height / 2);
            // DragEnter is sent before Drop to follow the event order of a real drag.
            window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);

            var scene = viewModel.Project.CurrentScene!;
            // The drop is handled asynchronously, so the test pumps until a GIF-backed element
            // exists before asserting on it.
            await ProgramWindow.PumpUntil(() => scene.Elements.Any(e => e.MediaSource is GifMediaSource));
            // Assert.Single requires the scene to hold exactly one element after the drop.
            var image = Assert.Single(scene.Elements);
            Assert.Equal(ElementType.Image, image.Type);
            Assert.IsType<GifMediaSource>(image.MediaSource);
            Assert.True(image.GetProperties<ImageProperties>().IsAnimatedSource);
        }
        finally
        {
            File.Delete(path);
        }
    });

    [AvaloniaFact]
    public Task DroppedAudioBecomesAnAudioStripAndDroppedVideoAVideoFrame() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var audio = Path.Combine(Path.GetTempPath(), $"drop-{Guid.NewGuid():N}.wav");
        var video = Path.ChangeExtension(audio, ".mp4");
        // Writes fixed byte sequences that the test relies on only to be accepted as an audio file
        // and a video file.
        await File.WriteAllBytesAsync(audio, [.. "RIFF$\0\0\0WAVEfmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 0x40, 0x1F, 0, 0, 0x80, 0x3E, 0, 0, 2, 0, 16, 0, .. "data\0\0\0\0"u8]);
        await File.WriteAllBytesAsync(video, [0, 0, 0, 8, .. "free"u8]);
        try
        {
            using var data = new DataTransfer();
            // Both files go into one DataTransfer, so a single drop must produce two elements.
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(audio))!));
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(video))!));
            var point = new Point(window.Bounds.Width / 2, window.Bounds.Height / 2);
            window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);

            var scene = viewModel.Project.CurrentScene!;
            await ProgramWindow.PumpUntil(() => scene.Elements.Count == 2);
            // Ordering by height gives a fixed sequence whichever element the app adds first; the
            // audio strip is expected at height 120 and the video frame at 540.
            Assert.Equal([(ElementType.Audio, 120d), (ElementType.Video, 540d)], scene.Elements.OrderBy(e => e.Bounds.Height).Select(e => (e.Type, e.Bounds.Height)));
        }
        finally
        {
            File.Delete(audio);
            File.Delete(video);
        }
    });
}
