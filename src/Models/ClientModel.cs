/*
 * Presents an online client as a display name and a localized state text, in game or online, and
 * compares clients by those two strings.
 */
using System;
using System.Collections.Generic;
using Communication.OnlineState;

namespace LantaDor.Models
{
    public class ClientModel : IEquatable<ClientModel>
    {
        private Client client;

        public string Name => client.name;

        public string State => client.inGame ? ResourceService.GetString("InGameState") : ResourceService.GetString("OnlineState");


        public ClientModel(Client client)
        {
            this.client = client;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClientModel);
        }

        public bool Equals(ClientModel other)
        {
            // Compares the displayed values, so two models over different Client objects with the
            // same name and state are equal.
            return other != null &&
                   Name == other.Name &&
                   State == other.State;
        }

        public static bool operator ==(ClientModel left, ClientModel right)
        {
            // With the default comparer, two nulls are equal and one null is not; otherwise
            // Equals(ClientModel) runs.
            return EqualityComparer<ClientModel>.Default.Equals(left, right);
        }

        public static bool operator !=(ClientModel left, ClientModel right)
        {
            return !(left == right);
        }
    }
}
