namespace MongDBViewer.Classes
{
    public static class Utility
    {
        /// <summary>
        /// The value, or the replacement where the value is null.
        /// </summary>
        public static object NVL(object value, object replacement)
        {
            return value ?? replacement;
        }
    }
}
