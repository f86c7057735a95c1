using System.Collections.Generic;
using System.Windows.Documents;
using Communication;

namespace LantaDor
{
    public static class ChatDecorator
    {
        /// <summary>The author in bold, the local time, then the text.</summary>
        public static IEnumerable<Inline> DecorateMessage(ServerChatMessage message)
        {
            yield return new Run(message.Time.ToLocalTime().ToString("HH:mm") + " ");
            yield return new Bold(new Run(message.Author));
            yield return new Run(": " + message.Text);
        }
    }
}
