/*
 * Signals that loading the plug-in cache failed, with an optional message; there is no constructor
 * taking an inner exception.
 */
namespace ELREVIA.Installer.Services.PlugInCache
{
    public class LoadingPlugInCacheFailedException : Exception
    {
        public LoadingPlugInCacheFailedException()
        {

        }

        public LoadingPlugInCacheFailedException(string message) : base(message)
        {

        }
    }
}
