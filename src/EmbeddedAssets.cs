using System.IO;
using System.Text;

/// <summary>
/// Reads the assets embedded in Syncer.exe. Callers may pass a path, and its file name alone picks
/// the resource. A missing resource throws.
/// </summary>
internal static class EmbeddedAssets
{
    private static Stream Open(string name)
    {
        Stream stream = typeof(EmbeddedAssets).Assembly.GetManifestResourceStream(Path.GetFileName(name));
        if (stream == null) throw new FileNotFoundException("缺少内嵌资源。", name);
        return stream;
    }

    internal static byte[] Bytes(string name)
    {
        using (Stream stream = Open(name)) using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
    }

    internal static string Text(string name)
    {
        using (StreamReader reader = new StreamReader(Open(name), Encoding.UTF8)) return reader.ReadToEnd();
    }

    /// <summary>
    /// The bitmap reads from its own copy of the bytes, which GDI+ needs for as long as it lives.
    /// </summary>
    internal static System.Drawing.Bitmap Bitmap(string name)
    {
        return new System.Drawing.Bitmap(new MemoryStream(Bytes(name)));
    }
}
