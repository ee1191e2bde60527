/*
 * Groups named integer request codes as compile-time constants so every caller shares one set of
 * values.
 */
namespace Communication
{
    public static class Protocol
    {
        public const int UPLOAD_FILE = 1;
        public const int GET_SERVER_INFO = 2;
        public const int SYNC_FILE = 3;
        public const int GET_EXTEND_URL = 4;
        public const int EXTRACT_GZIP = 100;
    }
}
