namespace ZALVEBEX.Utils
{
    /// <summary>
    /// Library diagnostics, written to the Android log under the tag "ZALVEBEX".
    /// </summary>
    public static class Trace
    {
        private const string TAG = "ZALVEBEX";

        public static void Debug (string message)
        {
            Android.Util.Log.Debug (TAG, message ?? "");
        }
    }
}
