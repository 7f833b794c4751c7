/*
 * Loads the map header to get the world size and the minimap bitmap, and throws
 * InvalidDataException if either size differs from the one this code expects.
 */
using System;
using System.Drawing;
using System.IO;

namespace 同步器
{
    internal sealed class OfflineMapArt : IDisposable
    {
        internal const int HudWidth = 166;
        internal const int HudHeight = 160;
        internal readonly Bitmap Image;
        internal readonly int WorldWidth;
        internal readonly int WorldHeight;

        internal OfflineMapArt(string root)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(root, @"map\sanguo_b\sanguo_b.map")))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The first Int32 is read only to skip it; 128 x 128 tiles give a 12800 x 12800
                // world, which Map uses to scale hero positions.
                reader.ReadInt32(); int tileColumns = reader.ReadInt32(), tileRows = reader.ReadInt32();
                if (tileColumns != 128 || tileRows != 128) throw new InvalidDataException("地图尺寸与已验证的 sanguo_b 不符。");
                WorldWidth = tileColumns * 100; WorldHeight = tileRows * 100;
            }
            using (System.Drawing.Image source = System.Drawing.Image.FromFile(Path.Combine(root, @"resource\sanguo\ui\sanguo_b.map.bmp")))
            {
                if (source.Width != 256 || source.Height != 256) throw new InvalidDataException("游戏小地图底图尺寸不符。");
                // Copying into a new Bitmap lets the file-backed source be disposed and the file
                // released; Dispose frees only this copy.
                Image = new Bitmap(source);
            }
        }
        public void Dispose() { Image.Dispose(); }
    }
}
