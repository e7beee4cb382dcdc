// Stand-in for the game's SoftReference<T>: a reference to an asset that is loaded and released on demand.
namespace SoftReferenceableAssets
{
    public class SoftReference<T> where T : class
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
        }

        public bool IsValid => m_asset != null;

        public bool IsLoaded => m_loads > 0;

        /// <summary>The asset; in the stand-in it stays in memory, loaded or not.</summary>
        public T Asset => m_asset;

        public void Load() => m_loads++;

        public void Release()
        {
            if (m_loads > 0)
            {
                m_loads--;
            }
        }
    }
}
