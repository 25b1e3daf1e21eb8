/*
 * Holds the app-wide upload retry limit, which is set to 3.
 */
namespace SolreLia
{
    internal static class AppConstants
    {
        public const int MaxUploadRetries = 3;
    }
}
