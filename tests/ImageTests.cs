/*
 * Checks that images and textures come back with the pixels they were made from, and that the
 * game's two asset caches count and free what they load. ContentFiles writes raw files and
 * Texture2D .xnb assets into the Content folder and deletes them when the test class is disposed.
 * Each test builds its inputs there and loads them through TextureManager, ResourceManager, Image
 * or the BBM reader. It then compares the pixel text both read back with getRGB and drawn to the
 * screen by the shared GameFixture. All tests share one game, so each starts from a fixed clip and
 * frees the textures it makes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WP7Lib;
using WP7Lib.Drawing;
using WP7Lib.IO;
using WP7Lib.Lib2D;
using Xunit;

namespace WP7Lib.Tests
{
    /// <summary>Files written into the game's Content folder (beside the test program), removed on Dispose.</summary>
    public class ContentFiles : IDisposable
    {
        /// <summary>
        /// The game's loaders resolve the asset names used in these tests under this folder beside
        /// the test program.
        /// </summary>
        public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Content");
        /// <summary>
        /// Every path this instance wrote, in write order; Dispose deletes each one, so files from
        /// one test do not leak into the next.
        /// </summary>
        private readonly List<string> m_paths = new List<string>();

        public void Dispose()
        {
            foreach (string path in m_paths)
            {
                File.Delete(path);
            }
        }

        public void Write(string name, byte[] bytes)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // write is harmless.
            Directory.CreateDirectory(Folder);
            // The path is recorded before the write, so Dispose also tries to remove a file whose
            // write failed partway.
            m_paths.Add(Path.Combine(Folder, name));
            File.WriteAllBytes(m_paths[m_paths.Count - 1], bytes);
        }

        /// <summary>Content/name.xnb: a Texture2D asset (SurfaceFormat.Color, one level) of the rows' pixels.</summary>
        public void WriteTexture(string name, params string[] rows)
        {
            m_paths.Add(Path.Combine(Folder, name + ".xnb"));
            Xnb.Write(m_paths[m_paths.Count - 1], new[] { "Microsoft.Xna.Framework.Content.Texture2DReader" }, w =>
            {
                // The Texture2D body is the surface format, then width, then height, then one mip
                // level, then that level's byte size. Width is the first row's length and height
                // is the row count. For "RG","BY" this writes 2, 2, 1 and 2 * 2 * 4 = 16, and all
                // rows are expected to be as long as the first.
                w.Write((int)SurfaceFormat.Color);
                w.Write(rows[0].Length);
                w.Write(rows.Length);
                w.Write(1);
                w.Write(rows.Length * rows[0].Length * 4);
                // Pixels follow row by row, left to right, each as the four-byte packed value of
                // the color Pixels.ColorOf gives its character.
                foreach (string row in rows)
                {
                    foreach (char c in row)
                    {
                        w.Write(Pixels.ColorOf(c).PackedValue);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Every test in the Game collection gets the same GameFixture, and xUnit does not run them in
    /// parallel with each other, which matters because the game, its graphics and its managers are
    /// shared.
    /// </summary>
    [Collection("Game")]
    public class ImageTests : IDisposable
    {
        private readonly GameFixture m_fixture;
        private readonly ContentFiles m_files = new ContentFiles();

        public ImageTests(GameFixture fixture)
        {
            m_fixture = fixture;
            // xUnit builds a new instance for each test, so this resets the shared clip to 480 x
            // 800 before every test, whatever an earlier test left.
            fixture.Game.Graphics.setClip(0, 0, 480, 800);
        }

        public void Dispose()
        {
            m_files.Dispose();
        }

        /// <summary>
        /// Reads the whole image with getRGB (offset 0, scan length equal to the width) and turns
        /// the ARGB ints into row text through Pixels.Text, with rows separated by '|' as the
        /// assertions show.
        /// </summary>
        private static string Rgb(Image img)
        {
            int[] argb = new int[img.getWidth() * img.getHeight()];
            img.getRGB(argb, 0, img.getWidth(), 0, 0, img.getWidth(), img.getHeight());
            return Pixels.Text(argb, img.getWidth());
        }

        private string Drawn(Image img)
        {
            // GameFixture.Render draws the image at 0,0 with anchor 0 into a target of the image's
            // size and returns its pixels, so comparing this with Rgb checks that drawing and
            // reading back agree.
            return Pixels.Text(m_fixture.Render(img.getWidth(), img.getHeight(), g => g.drawImage(img, 0, 0, 0)), img.getWidth());
        }

        /// <summary>Job 7: the game's TextureManager loads a content asset once, counts each Load, frees it at the last Unload.</summary>
        [Fact]
        public void TextureManagerCountsLoadsOfOneAsset()
        {
            TextureManager tm = m_fixture.Game.TextureManager;
            // A 2 x 2 asset whose pixels read back as "RG|BY".
            m_files.WriteTexture("tm_rg", "RG", "BY");

            Assert.True(tm.Load("tm_rg"));
            Image img = tm.GetImage("tm_rg", false, true);
            Texture2D texture = tm.GetTexture2D("tm_rg");
            Assert.Same(img.Texture, texture);
            // After these three calls the count is 2, so two Unload calls are needed below; the
            // texture from GetTexture2D is the same object the image holds.
            Assert.Equal(2, tm.GetInfo("tm_rg").ReferenceCount);
            Assert.Equal("RG|BY", Drawn(img));

            // The first Unload only lowers the count: the entry stays and the texture is not
            // disposed.
            tm.Unload("tm_rg");
            Assert.True(tm.Contains("tm_rg"));
            Assert.False(texture.IsDisposed);
            // The second Unload brings the count to zero and removes the entry, so GetInfo and
            // GetImage return null and the texture is disposed.
            tm.Unload("tm_rg");
            Assert.False(tm.Contains("tm_rg"));
            Assert.Null(tm.GetInfo("tm_rg"));
            Assert.Null(tm.GetImage("tm_rg"));
            Assert.True(texture.IsDisposed);

            // A name with no file makes Load return false and leaves no entry behind.
            Assert.False(tm.Load("tm_missing"));
            Assert.Null(tm.GetInfo("tm_missing"));
        }

        /// <summary>Unload with ignoreReferences frees at once; BBM files load through CReadFile from the Content folder.</summary>
        [Fact]
        public void TextureManagerLoadsBbmAndUnloadsIgnoringReferences()
        {
            TextureManager tm = m_fixture.Game.TextureManager;
            // BBM bytes: depth 16, then width 2 and height 1 as little-endian shorts (2,0 and
            // 1,0), then two four-byte pixels that read back as R and B.
            m_files.Write("tm.bbm", new byte[] { 16, 2, 0, 1, 0, 255, 0, 0, 255, 0, 0, 255, 255 });

            // Loading twice raises the count above one, so the Unload with true below is seen to
            // free the asset regardless of its count.
            Assert.True(tm.Load("tm.bbm", true));
            Assert.True(tm.Load("tm.bbm", true));
            Assert.Equal("RB", Rgb(tm.GetImage("tm.bbm")));
            tm.Unload("tm.bbm", true);
            Assert.False(tm.Contains("tm.bbm"));
        }

        /// <summary>BBM: depth byte (GLImageFormat), width and height as little-endian shorts, then pixels packed as XNA packs them.</summary>
        [Theory]
        [InlineData(16, "RG.", new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 0, 0 })]
        [InlineData(2, "RG.", new byte[] { 0x00, 0xFF, 0xF0, 0xF0, 0x00, 0x00 })]
        [InlineData(4, "RG.", new byte[] { 0x00, 0xFC, 0xE0, 0x83, 0x00, 0x00 })]
        [InlineData(8, "RGB", new byte[] { 0x00, 0xF8, 0xE0, 0x07, 0x1F, 0x00 })]
        [InlineData(32, "K..", new byte[] { 255, 0, 0 })]
        public void BbmFilesHoldTypedPixels(int depth, string expected, byte[] pixels)
        {
            // Five header bytes: the depth, then width 3 in bytes 1 and 2 and height 1 in bytes 3
            // and 4, with the array's zeros supplying the high bytes.
            byte[] file = new byte[5 + pixels.Length];
            file[0] = (byte)depth;
            file[1] = 3;
            file[3] = 1;
            // Pixel data starts at byte 5. The byte counts show the size of a pixel at each depth:
            // 12 bytes for 3 pixels at 16, 6 bytes at 2, 4 and 8, and 3 bytes at 32, where 255
            // reads as K and 0 as '.'.
            pixels.CopyTo(file, 5);
            m_files.Write("typed.bbm", file);

            // The image comes from no manager, so the finally block disposes its texture; each
            // theory case runs on its own instance, whose ContentFiles deletes typed.bbm
            // afterwards.
            Image img = Image.createImage("typed.bbm", true);
            try
            {
                Assert.Equal(expected, Rgb(img));
                Assert.Equal(expected, Drawn(img));
            }
            finally
            {
                img.Texture.Dispose();
            }
        }

        /// <summary>PNG bytes at an offset, typed pixels in each GLImageFormat and RGB ints all give back their pixels.</summary>
        [Fact]
        public void CreateImageFormsHoldTheirPixels()
        {
            Image rgb = Pixels.Make("RG", "B.");
            // The ARGB ints for G, B and the last pixel have zero alpha, yet with false as the
            // last argument they read back opaque as "RG|BK". The alpha bytes go unused, and the
            // all-zero entry becomes K rather than '.'.
            Image opaque = Image.createRGBImage(new[] { Pixels.ArgbOf('R'), 0x0000FF00, 0x000000FF, 0 }, 2, 2, false);
            MemoryStream png = new MemoryStream();
            // Three leading bytes put the PNG at offset 3, so the createImage call below must
            // honour both its offset and its length.
            png.Write(new byte[3], 0, 3);
            rgb.Texture.SaveAsPng(png, 2, 2);
            Image fromPng = Image.createImage(png.ToArray(), 3, (int)png.Length - 3);
            // Six colors with a White at each end: the arguments 1 and 4 must pick elements 1 to 4
            // (Red, Lime, Blue, Transparent) for the 2 x 2 image, so a stray White would show in
            // the text.
            Image colors = Image.createImage(new[] { Color.White, Color.Red, Color.Lime, Color.Blue, Color.Transparent, Color.White }, 1, 4, 2, 2, GLImageFormat.RGBA8888);
            // The same layout as 16-bit values: 0xFF00, 0xF0F0, 0xF00F and 0 must read as R, G, B
            // and '.', and the 0xFFFF at each end must be left out.
            Image nibbles = Image.createImage(new ushort[] { 0xFFFF, 0xFF00, 0xF0F0, 0xF00F, 0x0000, 0xFFFF }, 1, 4, 2, 2, GLImageFormat.RGBA4444);
            Image blank = Image.createImage(3, 5);
            try
            {
                Assert.Equal("RG|BK", Rgb(opaque));
                // Each of the four forms must give the same text both read back and drawn.
                foreach (Image img in new[] { rgb, fromPng, colors, nibbles })
                {
                    Assert.Equal("RG|B.", Rgb(img));
                    Assert.Equal("RG|B.", Drawn(img));
                }
                Assert.Equal(new[] { 3, 5 }, new[] { blank.getWidth(), blank.getHeight() });

                // Six sentinel 7s show which slots getRGB writes and which it leaves alone.
                int[] data = { 7, 7, 7, 7, 7, 7 };
                // Offset 1, scan length 3, region x 0, y 1, size 2 x 1: row 1 ("B.") lands in
                // data[1] and data[2] as ArgbOf('B') and 0, so a clear pixel reads as the int 0.
                rgb.getRGB(data, 1, 3, 0, 1, 2, 1);
                // Offset 4, region x 1, y 0, size 1 x 1: the G pixel lands in data[4], and slots
                // 0, 3 and 5 keep their 7.
                rgb.getRGB(data, 4, 3, 1, 0, 1, 1);
                Assert.Equal(new[] { 7, Pixels.ArgbOf('B'), 0, 7, Pixels.ArgbOf('G'), 7 }, data);
            }
            finally
            {
                // These images belong to no manager, so each texture is disposed here even when an
                // assertion fails.
                foreach (Image img in new[] { rgb, opaque, fromPng, colors, nibbles, blank })
                {
                    img.Texture.Dispose();
                }
            }
        }

        /// <summary>A mutable image (createImage(w, h)) is drawn into through getGraphics (as ASprite builds cached frames); others refuse.</summary>
        [Fact]
        public void MutableImageDrawsThroughItsGraphics()
        {
            Image img = Image.createImage(4, 3);
            Image fixedImage = Pixels.Make("R");
            try
            {
                Graphics g = img.getGraphics();
                // The graphics of a mutable image clips to the image itself, 4 x 3, not to the 480
                // x 800 screen clip set in the constructor.
                Assert.Equal(new[] { 4, 3 }, new[] { g.getClipWidth(), g.getClipHeight() });
                // 0xFFFF00FF is beyond int's range, so unchecked is needed to pass it as an int.
                g.setColor(unchecked((int)0xFFFF00FF));
                g.fillRect(0, 0, 4, 3);
                // A color with no alpha byte still paints opaque G over the magenta, here only in
                // row 1, columns 1 and 2.
                g.setColor(0x00FF00);
                g.fillRect(1, 1, 2, 1);
                Assert.Equal("MMMM|MGGM|MMMM", Rgb(img));
                Assert.Equal("MMMM|MGGM|MMMM", Drawn(img));
                // An image from Pixels.Make has no graphics; asking for one throws
                // InvalidCastException.
                Assert.Throws<InvalidCastException>(() => fixedImage.getGraphics());
            }
            finally
            {
                img.Texture.Dispose();
                fixedImage.Texture.Dispose();
            }
        }

        /// <summary>Images of one content asset share its texture through RalvaTor.RM; Release frees it with the last image.</summary>
        [Fact]
        public void ReleaseFreesASharedAssetWithTheLastImage()
        {
            // Only shared.xnb exists, and both calls below get the same texture, so the lookup for
            // "shared.png" also finds that asset.
            m_files.WriteTexture("shared", "M");
            Image first = Image.createImageFromAsset("shared");
            Image second = Image.createImageFromAsset("shared.png", true);
            Texture2D texture = first.Texture;
            Assert.Same(texture, second.Texture);
            Assert.Null(Image.createImageFromAsset("missing"));

            // The first Release clears that image's Texture but leaves the shared texture alive
            // while the other image holds it; the second Release disposes it.
            first.Release();
            Assert.Null(first.Texture);
            Assert.False(texture.IsDisposed);
            second.Release();
            Assert.True(texture.IsDisposed);
        }

        /// <summary>Job 8: the game's RM returns the same asset again and counts it, freeing it at the last reference.</summary>
        [Fact]
        public void ResourceManagerCountsReferences()
        {
            ResourceManager rm = m_fixture.Game.RM;
            m_files.WriteTexture("rm_a", "C");

            Texture2D a = rm.Load<Texture2D>("rm_a");
            Assert.Same(a, rm.Load<Texture2D>("rm_a"));
            Assert.Equal("C", Rgb(new Image { Texture = a }));
            // Two Loads of one name count 2 and IncreaseRefCount makes 3, so the texture survives
            // two Unloads and is disposed by the third.
            rm.IncreaseRefCount(a);
            rm.Unload(a);
            rm.Unload(a);
            Assert.False(a.IsDisposed);
            rm.Unload(a);
            Assert.True(a.IsDisposed);

            // Once freed, the name is gone from the cache, so Load reads a new texture with a
            // count of 1, and a single Unload disposes it.
            Texture2D again = rm.Load<Texture2D>("rm_a");
            Assert.NotSame(a, again);
            Assert.False(again.IsDisposed);
            rm.Unload(again);
            Assert.True(again.IsDisposed);
        }

        /// <summary>The first read of an asset is slow, so that a second Load of the same name reads it meanwhile.</summary>
        private class SlowFirstReadManager : ResourceManager
        {
            /// <summary>
            /// A public field so that Interlocked.Increment can take it by ref; it counts
            /// OpenStream calls across threads.
            /// </summary>
            public int Opens;

            public SlowFirstReadManager(IServiceProvider services, string root) : base(services, root) { }

            protected override Stream OpenStream(string assetName)
            {
                // Only the first open waits 300 ms, which holds the first Load inside its read
                // while the other thread's Load arrives.
                if (System.Threading.Interlocked.Increment(ref Opens) == 1)
                    System.Threading.Thread.Sleep(300);
                return base.OpenStream(assetName);
            }
        }

        /// <summary>Two threads loading the same new asset get one asset, counted twice.</summary>
        [Fact]
        public void ResourceManagerLoadsAnAssetOnceForTwoThreads()
        {
            // Written directly rather than through m_files, so the finally block deletes it.
            string path = Path.Combine(ContentFiles.Folder, "rm_list.xnb");
            Xnb.WriteStringList(path, new[] { "a" });
            try
            {
                // A separate manager over the game's services and root, so the slow open applies
                // only here and the game's RM is untouched.
                SlowFirstReadManager rm = new SlowFirstReadManager(m_fixture.Game.Content.ServiceProvider, m_fixture.Game.Content.RootDirectory);
                // LongRunning gives the first Load its own thread; the 50 ms sleep lets it reach
                // its 300 ms open before the second Load starts on this thread.
                var first = System.Threading.Tasks.Task.Factory.StartNew(() => rm.Load<List<string>>("rm_list"), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                System.Threading.Thread.Sleep(50);
                List<string> second = rm.Load<List<string>>("rm_list");
                Assert.Same(first.Result, second);
                // Had the second Load not been counted, this Unload would free the list and the
                // next Load would read a new one, as ResourceManagerCountsReferences shows.
                // Getting the same object back shows a count of 2.
                rm.Unload(second);
                Assert.Same(second, rm.Load<List<string>>("rm_list"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Unload() frees every asset whatever its count (on a manager like the sound ones WP7CGame makes).</summary>
        [Fact]
        public void ResourceManagerUnloadFreesAll()
        {
            m_files.WriteTexture("rm_b", "W");
            m_files.WriteTexture("rm_c", "K");
            // A separate manager, so freeing everything leaves the assets of the game's RM alone.
            ResourceManager rm = new ResourceManager(m_fixture.Game.Content.ServiceProvider, m_fixture.Game.Content.RootDirectory);
            Texture2D b = rm.Load<Texture2D>("rm_b");
            // rm_b is loaded twice (count 2) and rm_c once, so Unload() is seen to ignore counts.
            rm.Load<Texture2D>("rm_b");
            Texture2D c = rm.Load<Texture2D>("rm_c");

            rm.Unload();
            Assert.True(b.IsDisposed);
            Assert.True(c.IsDisposed);
            Assert.NotSame(b, rm.Load<Texture2D>("rm_b"));
            // Frees the rm_b texture that the check above loaded again.
            rm.Unload();
        }
    }
}
