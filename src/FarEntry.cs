namespace PerfMod
{
    // Everything an object's placement is reconstructed from, held as plain
    // values: prefab, position, rotation, optional scale and a snow flag.
    internal struct FarEntry
    {
        public int Prefab;
        public float X, Y, Z, QX, QY, QZ, QW;
        /// <summary>
        /// When false, SX, SY and SZ are not meaningful.
        /// </summary>
        public bool Scaled;
        public float SX, SY, SZ;
        public bool Snow;
    }
}
