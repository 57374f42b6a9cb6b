/*
 * Runs network event registration only once. Later calls do nothing, which avoids the
 * duplicate-key exception a second registration pass would raise.
 */
namespace Bellanor
{
    public static class RegisterCore
    {
        static bool _initialized = false;
        public static void Initialize()
        {
            if (!_initialized)
            {
                _initialized = true;

                NetworkEventRegistry.RegisterEvents();
            }
        }
    }
}
