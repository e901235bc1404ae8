namespace PriraZo
{
    // Başlatıcı sürüm etiketi.
    public static class Surumler
    {
        /// <summary>
        /// A const is compiled into referencing assemblies, so changing it requires rebuilding
        /// them.
        /// </summary>
        public const string Baslatici = "1.0";
    }
}
