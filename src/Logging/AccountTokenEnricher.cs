/*
 * Stamps every Serilog event with the current authorization token as Base64 text, under the
 * property that JsonLogFormatter reads back; a null token becomes an empty string.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;

namespace LantaDor.Logging
{
    class AccountTokenEnricher : ILogEventEnricher
    {
        private static readonly byte[] s_emptyByteArray = new byte[0];

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Program.RootServiceProvider must be set before anything is logged.
            var token = Convert.ToBase64String(Program.RootServiceProvider.GetRequiredService<AuthorizationService>().Token ?? s_emptyByteArray);
            var tokenProperty = propertyFactory.CreateProperty("ClientLogCollectorAccountToken", token);
            logEvent.AddOrUpdateProperty(tokenProperty);
        }
    }
}
