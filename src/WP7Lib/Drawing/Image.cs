/*
 * Wraps an XNA Texture2D as a J2ME-style image that can be created from a render target, encoded
 * bytes, raw pixel arrays, content assets or a headered raw format. Raw pixel paths go through
 * SetPixels, which leaves every such image with a Color texture. getRGB reads pixels back as
 * packed ARGB ints, and createRGBImage and the region-copy overload turn those ints into new
 * images. The graphics device and resource manager come from RalvaTor, and Release hands the
 * texture back to that manager.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Audio;
using WP7Lib.Lib2D;
namespace WP7Lib.Drawing
{
	public class Image
	{
		/// <summary>
		/// Lets an Image stand in wherever a Texture2D is expected; a null Image converts to null.
		/// </summary>
		public static implicit operator Texture2D(Image img) {
			if(img != null)
				return img.Texture;
			return null;
		}
	
		/**
		 * Native texture support
		 */
		public Texture2D Texture = null;
		
		public void SetTexture(Texture2D texture) {
			Texture = texture;
		}

        /**
         * Getting graphics
         */
        public Graphics getGraphics() {
            // Mutable images (createImage(w, h)) hold a render target; drawing into others throws, as J2ME refuses immutable ones.
            return new Graphics(RalvaTor.GraphicsDevice, new SpriteBatch(RalvaTor.GraphicsDevice), (RenderTarget2D)Texture);
        }

		/**
		 * Static Image object creation
		 */
        public static Image createImage(int w, int h)
        {
            Image img = new Image();
            // PreserveContents keeps earlier drawing when the target is set again, so successive
            // getGraphics calls add to the image rather than replace it.
            img.SetTexture(new RenderTarget2D(WP7Lib.RalvaTor.GraphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents));
            return img;
        }
		
        public static Image createImage(byte[] data, int offset, int length)
        {
            Image img = new Image();

            // Texture2D.FromStream decodes an encoded image from data[offset, offset + length);
            // the stream is closed once the texture exists.
            Stream stream = new MemoryStream(data, offset, length);
            Texture2D tex = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(WP7Lib.RalvaTor.GraphicsDevice, stream);
            img.SetTexture(tex);
            stream.Close();
            stream = null;

            return img;
        }

        public static Image createImage<T>(T[] data, int offset, int length, int width, int height, GLImageFormat surfaceFormat) where T : struct
        {
            Image img = new Image();
            // Only RGBA4444 gets a packed texture, which SetPixels then replaces with a Color
            // texture; any other format expects one Color-sized element per pixel.
            if (surfaceFormat == GLImageFormat.RGBA4444)
                img.Texture = new Texture2D(WP7Lib.RalvaTor.GraphicsDevice, width,height, false, SurfaceFormat.Bgra4444);
            else
                img.Texture = new Texture2D(WP7Lib.RalvaTor.GraphicsDevice, width,height, false, SurfaceFormat.Color);
            SetPixels(img, data, offset, length);
            return img;
        }

        /// <summary>
        /// A new image holding the region (x, y, w, h) of img, transformed by flags (Sprite.TRANS_*:
        /// bit 0 mirrors about the vertical axis, bit 1 about the horizontal one, then bit 2 turns 90 degrees clockwise).
        /// </summary>
        public static Image createImage(Image img, int x, int y, int w, int h, int flags) {
            int[] src = new int[w * h];
            img.getRGB(src, 0, w, x, y, w, h);
            int dw, dh;
            // The region is read with scanlength w so it comes back tightly packed; dw and dh
            // receive the size after the transformation.
            int[] dst = RalvaTor.TransformRGB(src, 0, w, w, h, flags, out dw, out dh);
            return createRGBImage(dst, dw, dh, true);
        }

        public static Image createRGBImage(int[] data, int w, int h, bool alpha) {
            Image img = new Image();
            img.Texture = new Texture2D(WP7Lib.RalvaTor.GraphicsDevice, w,h,false,SurfaceFormat.Color);

            // The data array must hold at least w*h ints. With alpha false each pixel is forced
            // opaque, so input whose top byte is zero still shows.
            Color[] colData = new Color[w * h];
            for (int i = 0; i < colData.Length; ++i) {
                colData[i] = Util.Converter.GetColor(data[i]);
                if (!alpha)
                    colData[i].A = 255;
            }
            img.Texture.SetData(colData);
            return img;

 
        }
		/**
		 * Image management
		 */
		/// <summary>Copies the pixels of (x, y, w, h) as 0xAARRGGBB ints: data[offset + (a - x) + (b - y) * scanlength] = P(a, b).</summary>
		public void getRGB( int[] data, int offset, int scanlength, int x, int y, int w, int h) {
            Color[] colors = new Color[w * h];
            Texture.GetData(0, new Rectangle(x, y, w, h), colors, 0, colors.Length);
            // GetData delivers w pixels per row, which are spread out at scanlength per row. A
            // pixel with A 255, R 0x10, G 0x20 and B 0x30 becomes 0xFF102030, which is negative as
            // an int whenever alpha is 128 or more.
            for (int j = 0; j < h; j++) {
                for (int i = 0; i < w; i++) {
                    Color c = colors[j * w + i];
                    data[offset + j * scanlength + i] = (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
                }
            }
        }

        public int getWidth() {
            // A released image reports a size of 0 by 0.
            if(Texture == null)
                return 0;
           return Texture.Width;
        }

        public int getHeight() {
            if(Texture == null)
                return 0;
            return Texture.Height;
        }

        
        
        /// <summary>
        /// Frees the image object using a dispose manager and removes all references from this object
        /// </summary>
        public void Release()
        {
            // Clearing the field makes getWidth and getHeight return zero and keeps later calls
            // away from the unloaded texture.
            if (Texture != null)
            {
                RalvaTor.RM.Unload(Texture);
                Texture = null;
            }
        }
		
		
        /// <summary>
        /// Creates an image out of a file.
        /// </summary>
        public static Image createImage(System.String filename, bool isBBM)
        {
            if (isBBM)
                return Image.createImageFromBBM(filename);
            else
                return Image.createImageFromAsset(filename);
        }
        public static Image createImageFromBBM(System.String filename)
        {
            WP7Lib.IO.CReadFile file = new WP7Lib.IO.CReadFile(filename);

            // Byte 0 selects the surface format and bytes 1 to 4 hold width and height. The pixels
            // start at byte 5. A depth not listed falls back to Color.
            byte[] data = file.Cache;
            byte depth = data[0];
            int width = WP7Lib.Util.Converter.GetShort(data, 1);
            int height = WP7Lib.Util.Converter.GetShort(data, 3);

            SurfaceFormat imageFormat = SurfaceFormat.Color;
            if (depth == 16) imageFormat = SurfaceFormat.Color;
            else if (depth == 2) imageFormat = SurfaceFormat.Bgra4444;
            else if (depth == 4) imageFormat = SurfaceFormat.Bgra5551;
            else if (depth == 8) imageFormat = SurfaceFormat.Bgr565;
            else if (depth == 32) imageFormat = SurfaceFormat.Alpha8;
            Image image = new Image();
            image.SetTexture(new Texture2D(WP7Lib.RalvaTor.GraphicsDevice, width, height,false,imageFormat));
            SetPixels(image, data, 5, data.Length - 5);

            // The texture holds its own copy of the pixels by now, so the file can be released.
            file.Release();
            file = null;
            data = null;
            return image;

        }
        public static Image createImageFromAsset(System.String fileName, bool removeExtension = false)
        {
            Image image = new Image();

            try
            {
                // Path.GetFileNameWithoutExtension also drops the directory, so "gfx/hero.png"
                // becomes "hero".
                if (removeExtension)
                    fileName = Path.GetFileNameWithoutExtension(fileName);
                image.Texture = RalvaTor.RM.Load<Texture2D>(fileName);
            }
            catch (Exception)
            {
                // Any load failure returns null rather than throwing.
                image = null;
            }

            return image;

        }
        /// <summary>
        /// Sets the pixels, packed as XNA packs the texture's format. MonoGame's OpenGL textures read Bgra4444 and
        /// Bgra5551 with alpha in the lowest bits and Alpha8 as luminance, so packed pixels are unpacked into a Color
        /// texture (which getRGB reads too).
        /// </summary>
        private static void SetPixels<T>(Image img, T[] data, int start, int count) where T : struct {
            SurfaceFormat format = img.Texture.Format;
            if (format == SurfaceFormat.Color) {
                img.Texture.SetData(data, start, count);
                return;
            }
            // Views the chosen range of data as bytes whatever T is. Alpha8 reads one byte per
            // pixel, and the 16-bit formats read two bytes, at 2i and 2i+1.
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, start, count));
            Color[] colors = new Color[img.getWidth() * img.getHeight()];
            for (int i = 0; i < colors.Length; i++) {
                ushort packed = format == SurfaceFormat.Alpha8 ? bytes[i] : BitConverter.ToUInt16(bytes.Slice(2 * i, 2));
                Vector4 v;
                if (format == SurfaceFormat.Bgra4444) v = new Bgra4444 { PackedValue = packed }.ToVector4();
                else if (format == SurfaceFormat.Bgra5551) v = new Bgra5551 { PackedValue = packed }.ToVector4();
                else if (format == SurfaceFormat.Bgr565) v = new Bgr565 { PackedValue = packed }.ToVector4();
                else v = new Alpha8 { PackedValue = (byte)packed }.ToVector4();
                // Scales each unpacked channel from 0..1 to 0..255, so 0.5 rounds to 128.
                colors[i] = new Color((int)Math.Round(v.X * 255), (int)Math.Round(v.Y * 255), (int)Math.Round(v.Z * 255), (int)Math.Round(v.W * 255));
            }
            Texture2D texture = img.Texture;
            // The packed texture is disposed and replaced by a Color texture of the same size, so
            // afterwards img.Texture.Format is Color.
            img.Texture = new Texture2D(RalvaTor.GraphicsDevice, texture.Width, texture.Height, false, SurfaceFormat.Color);
            texture.Dispose();
            img.Texture.SetData(colors);
        }

        /// <summary>
        /// Unloads through the same resource manager as Release, for textures not held by an Image.
        /// </summary>
        public static void DisposeTexture2D(Texture2D tex)
        {
            RalvaTor.RM.Unload(tex);
        }
	}
}
