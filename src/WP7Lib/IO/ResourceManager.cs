/*
 * Wraps ContentManager with per-asset reference counts, keyed by asset name. Load returns the
 * cached object and raises its count, or reads the asset and stores it with a count of one.
 * Unload(asset) lowers the count and disposes and forgets the asset once the count falls to the
 * given threshold. Unload() disposes every recorded disposable at once, whatever the counts are.
 * Lookups by object scan every entry and compare references.
 */
using System;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;
using System.Diagnostics;

namespace WP7Lib.IO
{
    /// <summary>
    /// Custom resource manager that supports reference counting of assets.
    /// </summary>
    public class ResourceManager : ContentManager
    {
        /// <summary>
        /// A static slot that nothing here assigns; the owner sets it.
        /// </summary>
        public static ResourceManager Instance;
        private Dictionary<String, RMItem> m_loadedAssets = new Dictionary<String, RMItem>();
        /// <summary>
        /// Every IDisposable that ReadAsset reports while loading, including resources internal to
        /// an asset.
        /// </summary>
        private List<IDisposable> m_disposableAssets = new List<IDisposable>();
        private object m_lockObj;
        private static bool s_debugEnabled;
        private static long s_start;


        public ResourceManager(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            m_lockObj = new object();
        }

        public ResourceManager(IServiceProvider serviceProvider, string rootDirectory)
            : base(serviceProvider, rootDirectory)
        {
            m_lockObj = new object();
        }

        /// <summary>
        /// Load resources.
        /// </summary>
        public override T Load<T>(String assetName)
        {
            RMItem foundItem = null;
             
            // The lock is released while the asset is read, so a slow load does not block other
            // callers; the second lookup below handles the race this allows.
            lock (m_lockObj)
            {
                //check if the asset is in the list of loaded assets
                if (m_loadedAssets.TryGetValue(assetName, out foundItem))
                {
                    //if so we increase the ref counter
                    foundItem.RefCount++;
                    //finally we return the requested type
                    return (T)foundItem.Asset;
                }
            }


            //if no resource was found load it and insert it in the loaded resources list
            T result = ReadAsset<T>(assetName, RecordDisposableAsset);
            // A new item starts with a reference count of one.
            foundItem = new RMItem(result);

            lock (m_lockObj)
            {
                //another thread may have loaded the same asset meanwhile: share its one
                RMItem loadedItem;
                // If another thread stored the asset first, its copy is shared and the object just
                // read is not cached, although its disposables stay recorded for Unload().
                if (m_loadedAssets.TryGetValue(assetName, out loadedItem))
                {
                    loadedItem.RefCount++;
                    return (T)loadedItem.Asset;
                }
                m_loadedAssets.Add(assetName, foundItem);
            }

            return result;
        }

        /// <summary>
        /// Free all resources.
        /// </summary>
        public override void Unload()
        {
            lock (m_lockObj)
            {
                // Disposes everything ReadAsset recorded and clears both collections, even for
                // assets whose counts are still above zero.
                foreach (IDisposable disposable in m_disposableAssets)
                {
                    disposable.Dispose();
                }
                m_loadedAssets.Clear();
                m_disposableAssets.Clear();
            }
        }

        /// <summary>
        /// Free asset based on ref count. 
        /// NOTE: Negative value allowed for safe checking and freeing, you can ignore it
        /// </summary>
        public void Unload(object asset, int refValue = 0)
        {
            // With refValue 0, an asset loaded twice has its count go 2 to 1 and is kept, then 1
            // to 0 and is disposed and removed; with refValue -1 it survives one more call. An
            // asset that is not tracked is ignored.
            String key = null;
            lock (m_lockObj)
            {
                RMItem item = Find(asset, ref key);

                if (item != null)
                {
                    item.RefCount--;

                    if (item.RefCount <= refValue)
                    {
                        if (asset is IDisposable)
                        {
                            (asset as IDisposable).Dispose();
                            // Removing the asset from the list keeps a later Unload() from
                            // disposing it again.
                            m_disposableAssets.Remove(asset as IDisposable);
                        }
                        asset = null;

                        m_loadedAssets.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Increases the ref count of an asset.
        /// </summary>
        public void IncreaseRefCount(object asset)
        {
            String key = null;
            lock (m_lockObj)
            {
                // Unknown assets are ignored, so the count is only raised for objects that Load
                // returned.
                RMItem item = Find(asset, ref key);

                if (item != null)
                {
                    item.RefCount++;
                }
            }
        }

        /// <summary>
        /// Locking again here works because Monitor locks are re-entrant for the thread that
        /// already holds m_lockObj. Not found leaves key null and returns null; if several names
        /// hold the same object, the last one in enumeration order wins.
        /// </summary>
        private RMItem Find(object asset, ref String key)
        {
            RMItem item = null;
            
            lock (m_lockObj)
            {
                foreach (KeyValuePair<String, RMItem> kvp in m_loadedAssets)
                {
                    if (kvp.Value.Asset == asset)
                    {
                        item = kvp.Value;
                        key = kvp.Key;
                    }
                }
            }

            return item;
        }

        private void RecordDisposableAsset(IDisposable disposable)
        {
            lock (m_lockObj)
            {
                m_disposableAssets.Add(disposable);
            }
        }

        /// <summary>
        /// An unlocked variant that returns the first match, and returns null for a null asset.
        /// </summary>
        private RMItem Find(object asset)
        {
            if (asset != null)
            {
                foreach (KeyValuePair<String, RMItem> kvp in m_loadedAssets)
                {
                    if (kvp.Value.Asset == asset)
                        return kvp.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to these methods from builds where DEBUG is not
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugEnable(bool enable)
        {
            s_debugEnabled = enable;
            if (enable )
                DebugInfo.RMLoadTime = 0;
        }

        [Conditional("DEBUG")]
        public static void DebugResetLoadTime()
        {
            DebugInfo.RMLoadTime = 0;
        }

        [Conditional("DEBUG")]
        private static void DebugMarkStart()
        {
            if (s_debugEnabled)
                s_start = System.DateTime.Now.Ticks;
        }

        [Conditional("DEBUG")]
        private static void DebugMarkEnd()
        {
            if (s_debugEnabled)
                DebugInfo.RMLoadTime += (int)(System.DateTime.Now.Ticks - s_start);
        }

    } //class ResourceManager


    class RMItem
    {
        public readonly object Asset;
        public int RefCount;

        public RMItem(object asset)
        {
            Asset = asset;
            // RefCount starts at zero, so a new item holds one reference.
            RefCount++;
        }

        public override string ToString()
        {
            return string.Format("Asset = {0}, Ref = {1}", Asset, RefCount);
        }
    }
} //namespace
