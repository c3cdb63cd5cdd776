namespace Oblatix.ManicTime.Shared;

public static class Constants
{
    public static class AllowedUsernames
    {
        /// <summary>
        /// Users a server under the standard limits may hold.
        /// </summary>
        public const int MtServerStdMaxSystemUserCount = 5;
    }
}
