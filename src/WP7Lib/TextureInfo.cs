using WP7Lib;
using WP7Lib.Drawing;

namespace WP7Lib {
    public class TextureInfo {
        
        /// <summary>
        /// Original file path
        /// </summary>
        public string FilePath;
        /// <summary>
        /// Original image
        /// </summary>
        public Image Image;
        /// <summary>
        /// Number of reference to this info
        /// </summary>
        public int ReferenceCount;

        /// <summary>
        /// Every constructor chains to the two-argument one, so none skips setting ReferenceCount.
        /// </summary>
        public TextureInfo() : this(null, null) { }

        public TextureInfo(string filePath) : this(filePath, null) { }
        public TextureInfo(string filePath, Image img) {
            this.FilePath = filePath;
            this.Image = img;
            // Starts at one so the creator already holds a reference.
            this.ReferenceCount = 1;
        }
    }

}
