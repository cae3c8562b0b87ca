// Stand-in for the Unity engine (image conversion module), written for this project's tests; it is not Unity's code.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine;

// Decoding and encoding hand on to StbImageSharp and StbImageWriteSharp; Unity's row 0 is the bottom.
public static partial class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null || data == null || data.Length == 0) return false;
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        if (image == null || image.Width <= 0 || image.Height <= 0) return false;
        int w = image.Width, h = image.Height;
        // Every image is decoded to RGBA32 here, whatever its file type; Unity loads JPG data as
        // RGB24 instead.
        tex.Reinitialize(w, h, TextureFormat.RGBA32, tex.mipmapCount > 1);
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            int row = (h - 1 - y) * w * 4;
            for (int x = 0; x < w; x++)
            {
                int i = row + x * 4;
                pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(true, markNonReadable);
        return true;
    }

    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        Color32[] pixels = tex.GetPixels32();
        int w = tex.width, h = tex.height;
        var bytes = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color32 c = pixels[y * w + x];
                int i = ((h - 1 - y) * w + x) * 4;
                bytes[i] = c.r;
                bytes[i + 1] = c.g;
                bytes[i + 2] = c.b;
                bytes[i + 3] = c.a;
            }
        }
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }
}
