using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.Tools
{
    public static class RightsManager
    {
        /// <summary>
        /// Environment of the signed-in user, set by the program that uses the library.
        /// </summary>
        public static CurrentUserEnvironment UserEnvironment { get; set; }
    }
}
