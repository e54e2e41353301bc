/*
 * Holds the fixed outcome strings that the client returns in place of a response body, so callers
 * compare results against these values rather than literals. It also holds a status number and
 * reason phrase for a locked device.
 */
namespace HttpsNetAPIConstants
{
    public static class NetAPIWebReturnCodes
    {
        public static readonly string Ok = @"Ok";
        public static readonly string AuthenticationFailed = @"AuthenticationFailed";
        public static readonly string NotAllowed = @"NotAllowed";
        public static readonly string RegistrationSucceeded = @"RegistrationSucceeded";
        public static readonly string AlreadyRegistered = @"AlreadyRegistered";
        public static readonly string CredentialsUpdateSucceeded = @"CredentialsUpdateSucceeded";
        public static readonly string CredentialsNotSet = @"CredentialsNotSet";
        public static readonly string HTTPsInternalError = @"HTTPsInternalError";
        public static readonly string LogoutSucceeded = @"LogoutSucceeded";
        public static readonly string ControllerLocked = @"ControllerLocked";
        public static readonly string EmptyUsernameOrPassword = @"EmptyUsernameOrPassword";
    }

    /// <summary>
    /// 423 is the standard HTTP status for Locked, paired here with its reason phrase. Unlike the
    /// readonly codes above, these two statics are assignable.
    /// </summary>
    public static class HTTPReturnCodes
    {
        public static int    deviceLockedStatusCode = 423;
        public static string deviceLockedErrorCode  = @"Locked";
    }
}
