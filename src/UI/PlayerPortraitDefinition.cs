/*
 * Holds a player portrait's asset path and crop settings, and builds a small square face texture
 * by cropping around a focus point, then resizing.
 */
using Godot;
using System;

namespace ValteBex.UI;

internal sealed record PlayerPortraitDefinition(
    string Id,
    string DisplayName,
    string TexturePath,
    bool PlayerSelectable = true,
    float CompactFocusX = 0.5f,
    float CompactFocusY = 0.4f,
    float CompactCropScale = 0.42f)
{
    public Texture2D LoadTexture()
    {
        return GD.Load<Texture2D>(TexturePath);
    }

    public ImageTexture LoadCompactFaceTexture(int size = 64)
    {
        Image portraitImage = LoadTexture().GetImage();
        // The square's side is the shorter image side times CompactCropScale, never below 1: a
        // 1000x800 image at 0.42 gives 336.
        int cropWidth = Math.Max(1, Mathf.RoundToInt(Math.Min(portraitImage.GetWidth(), portraitImage.GetHeight()) * CompactCropScale));
        int focusX = Mathf.RoundToInt(portraitImage.GetWidth() * CompactFocusX);
        int focusY = Mathf.RoundToInt(portraitImage.GetHeight() * CompactFocusY);
        // Centers the square on the focus point, clamped to stay inside the image: a focus of 500
        // gives cropX 332.
        int cropX = Math.Clamp(focusX - cropWidth / 2, 0, portraitImage.GetWidth() - cropWidth);
        int cropY = Math.Clamp(focusY - cropWidth / 2, 0, portraitImage.GetHeight() - cropWidth);

        Image faceImage = portraitImage.GetRegion(new Rect2I(cropX, cropY, cropWidth, cropWidth));
        faceImage.Resize(size, size, Image.Interpolation.Lanczos);
        faceImage.GenerateMipmaps();
        return ImageTexture.CreateFromImage(faceImage);
    }
}
