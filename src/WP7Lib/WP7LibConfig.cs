using System;

using Microsoft.Xna.Framework;

namespace WP7Lib
{
    /// <summary>
    /// Library defaults; subclass and override the getters to change them. Manifest reads
    /// Content_ManifestName once, in its static constructor: null or empty leaves Manifest.Instance
    /// null, and later changes are not seen.
    /// </summary>
    public class WP7LibConfig
    {
        /// <summary>
        /// FPS for the game.
        /// </summary>
        public virtual int FPS                            { get { return 33; } }
        
        /// <summary>
        /// Width of the screen/render target.
        /// </summary>
        public virtual int ScreenWidth                    { get { return 480; } }

        /// <summary>
        /// Height of the screen/render target.
        /// </summary>
        public virtual int ScreenHeight                   { get { return 800; } }
        
        /// <summary>
        /// Size of the backbuffer.
        /// </summary>
        public virtual int BackbufferWidth                { get { return 0; } }
        
        /// <summary>
        /// Size of the backbuffer.
        /// </summary>
        public virtual int BackbufferHeight               { get { return 0; } }

        /// <summary>
        /// Option sets to clear the back buffer at StartFrame and render before drawing. 
        /// This option works only when UsePendingDrawList is set to true.
        /// </summary>
        public virtual bool GraphicsClear                 { get { return true; } }

        /// <summary>
        /// Color of the graphic clearing.
        /// </summary>
        public virtual Color GraphicsClearColor           { get { return Color.CornflowerBlue; } }

        /// <summary>
        /// IManaged using a pending draw list to sort draws.
        /// </summary>
        public virtual bool UsePendingDrawList            { get { return false; } }

        /// <summary>
        /// Runtime manifest file name.
        /// </summary>
        public virtual string Content_ManifestName        { get { return "content"; } }

        /// <summary>
        /// Display a First Screen (black screen).
        /// </summary>
        public virtual bool FirstScreenEnabled            { get { return true; } }

        /// <summary>
        /// First Screen color.
        /// </summary>
        public virtual Color FirstScreenColor             { get { return Color.Black; } }
        
        /// <summary>
        /// Color of debug texts.
        /// </summary>
        public virtual Color Debug_Color                  { get { return Color.White; } }
        
        /// <summary>
        /// Displays in info sounds (number of buffered sounds).
        /// </summary>
        public virtual bool Debug_InfoSounds              { get { return false; } }
        
        /// <summary>
        /// Number of characters in the internal debug string.
        /// </summary>
        public virtual int Debug_BufferLength             { get { return 1024; } }
        
        /// <summary>
        /// Displays (spams) GC.Collect calls (debug).
        /// </summary>
        public virtual bool Debug_GCCalls                 { get { return false; } }

        /// <summary>
        /// Whether to used draw batching in the 2D lib. This option enhances a lot rendering.
        /// </summary>
        public virtual bool Lib2D_UsePrimitiveBatch        { get { return true; } }

        /// <summary>
        /// Number of calls to Begin()/End() before storing the batch in the cache.
        /// </summary>
        public virtual int Lib2D_PrimitiveBatchBufferSize         { get { return 128; } }

        /// <summary>
        /// Whether to load external images in sprite[i].png instead of using CreateImageFromTransformation[i] images.
        /// </summary>
        public virtual bool Lib2D_ASpriteUseExternImage        { get { return true; } }

        /// <summary>
        /// Use ASprite::BuildCacheImages on the constructor of ASprite.
        /// </summary>
        public virtual bool Lib2D_ASpriteBuildCacheImagesOnCtor        { get { return true; } }

        public virtual bool Sound_LoadSoundOnPlay              { get { return false; } }

        /// <summary>
        /// If you are planning to have more than the maximum number of music, it will use the MediaPlayer as a last chance.
        /// </summary>
        public virtual bool Sound_UseMediaPlayer              { get { return false; } }        

        /// <summary>
        /// If you already have too much objects in memory, set this flag for sounds to be loaded with a dedicated content manager.
        /// </summary>
        public virtual bool Sound_UseDedicatedContentManager              { get { return false; } }

        /// <summary>
        /// Total number of instance of SoundMusic allowed.
        /// </summary>
        public virtual int Sound_MaxMusicPlaying               { get { return 1; } }

        /// <summary>
        /// If set, when reading in an sound bank, it will discard any previously stored sounds.
        /// </summary>
        public virtual bool Sound_OneMusicLoaded               { get { return false; } }

        /// <summary>
        /// Maximum listeners that can be added.
        /// </summary>
        public virtual int Sound_MaxListeners                  { get { return 1; } }

        /// <summary>
        /// If a sound is mono channel, hit hack to make it a stereo one. Usefull depending which amplifier you are using.
        /// Increase the memory need though for thus sounds.
        /// </summary>
        public virtual bool Sound_DecodeForceStereo                { get { return false; } }

        /// <summary>
        /// Leave the default behavior of the lib (fopen) or in which folder the sound files are.
        /// </summary>
        public virtual string Sound_BasePath                       { get { return string.Empty; } }

        /// <summary>
        /// Leave the default behavior of the lib (fopen) or in which folder the voice files are.
        /// </summary>
        public virtual string Voice_BasePath                       { get { return string.Empty; } }

        public virtual bool IO_StreamReaderAddContentFolder { get { return true; } }
        public virtual int IO_StreamReaderCacheSize         { get { return 64 * 1024; } }

        public virtual int IO_UserFileNumber                { get { return 1; } }
    }
}
