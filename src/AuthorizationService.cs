using System;
using System.Threading.Tasks;
using Communication;
using Serilog;

namespace LantaDor
{
    /// <summary>
    /// Logs in by hardware id in the background once created, and renews the token from time to
    /// time. Token stays null until a login succeeds; a failure is logged and tried again.
    /// </summary>
    public class AuthorizationService
    {
        private const int RetryDelayMs = 10_000;
        private const int RenewDelayMs = 10 * 60_000;

        public byte[] Token { get; private set; }

        public AuthorizationService()
        {
            Task.Run(LoginLoop);
        }

        private async Task LoginLoop()
        {
            HWID hwid = null;
            while (true)
            {
                var delay = RetryDelayMs;
                try
                {
                    hwid ??= HwidService.GenerateHwid().ToHWID();
                    Token = Token == null ? await Server.LoginByHwid(hwid) : await Server.EnsureLoginToken(Token, hwid);
                    delay = RenewDelayMs;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to log in by hardware id");
                }

                await Task.Delay(delay);
            }
        }
    }
}
