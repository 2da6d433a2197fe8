using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace SyrveSevenRooms.Extensions
{
    /// <summary>
    /// The till user that the plug-in acts as, by the PIN from its settings.
    /// </summary>
    public static class SyrveOperationServiceExtensions
    {
        private static volatile string _pin;

        public static void SetPin(string pin)
        {
            _pin = pin;
        }

        public static ICredentials GetCredentials(this IOperationService operations)
        {
            return operations.AuthenticateByPin(_pin);
        }
    }
}
