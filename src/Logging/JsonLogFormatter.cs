/*
 * Turns each Serilog event into one JSON-serialized ClientLogMessage holding the rendered message
 * text, the numeric level, the account token decoded back from the enricher's Base64 property, and
 * the latest player nickname when one can be obtained.
 */
using System;
using System.Globalization;
using System.IO;
using Communication;
using LantaDor.Games.DawnOfWarSoulstorm;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace LantaDor.Logging
{
    class JsonLogFormatter : ITextFormatter
    {
        private readonly MessageTemplateTextFormatter _messageTemplateTextFormatter =
            new MessageTemplateTextFormatter("{Message:lj}{NewLine}{Exception}", CultureInfo.InvariantCulture);
        
        public void Format(LogEvent logEvent, TextWriter output)
        {
            // The null-conditional covers a missing root provider or service, in which case
            // Nickname is null.
            var soulstormNicknameProvider = Program.RootServiceProvider?.GetService<SoulstormNicknameProvider>();

            var messageTextWriter = new StringWriter(CultureInfo.InvariantCulture);
            _messageTemplateTextFormatter.Format(logEvent, messageTextWriter);
            
            // The indexer throws if AccountTokenEnricher did not run; an empty token string
            // decodes to an empty array.
            var tokenEvaluation = logEvent.Properties["ClientLogCollectorAccountToken"] as ScalarValue;
            var clientLogMessage = new ClientLogMessage
            {
                LogEventLevel = (int)logEvent.Level,
                LogSourceAccountToken = Convert.FromBase64String((string)tokenEvaluation.Value),
                Message = messageTextWriter.ToString(),
                Nickname = soulstormNicknameProvider?.PeekLatestPlayerName(),
            };
            
            output.Write(JsonConvert.SerializeObject(clientLogMessage));
        }
    }
}
