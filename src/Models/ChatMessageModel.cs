/*
 * Builds a WPF Paragraph once, in the constructor, from the inlines ChatDecorator produces for a
 * server chat message, and keeps the raw message privately.
 */
using Communication;
using System.Windows.Documents;

namespace LantaDor.Models
{
    public class ChatMessageModel
    {
        private readonly ServerChatMessage _rawMessage;
        public Paragraph Paragraph { get; }

        public ChatMessageModel(ServerChatMessage rawMessage)
        {
            _rawMessage = rawMessage;
            var p = new Paragraph();
            p.Inlines.AddRange(ChatDecorator.DecorateMessage(rawMessage));
            Paragraph = p;
        }
    }
}
